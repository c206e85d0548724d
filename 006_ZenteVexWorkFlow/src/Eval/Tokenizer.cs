/*
 * Splits expression text into Tokens one at a time, on demand from Next. The whole input is read
 * into a character array up front and scanned with a cursor: pos indexes the current character ch,
 * and Read advances it while counting lines and columns. CreateToken cuts each token's text from
 * data between tokenPos and pos. Next skips whitespace, then dispatches on the first character to
 * a helper that consumes the token's characters. Setting ParseCAML before scanning enables @[...]
 * parameters and the contains and like operators.
 */
using System;
using System.IO;
using System.Text;

namespace ZenteVex.WorkFlow.Eval
{
	/// <summary>
	/// Summary description for Tokenizer.
	/// </summary>
	public class Tokenizer
	{
		/// <summary>
		/// A NUL character inside the input is therefore also read as end of input.
		/// </summary>
		private const char EOF = '\0';
		
		private static System.Resources.ResourceManager rm = new System.Resources.ResourceManager("ZenteVex.WorkFlow.WorkFlowDef", System.Reflection.Assembly.GetExecutingAssembly());

		/// <summary>
		/// Characters of the input text
		/// </summary>
		private char[] data;

		/// <summary>
		/// Current Position
		/// </summary>
		private int pos;

		/// <summary>
		/// Character at <code>pos</code>
		/// </summary>
		private char ch;

		/// <summary>
		/// Start of token
		/// </summary>
		private int tokenPos;

		/// <summary>
		/// Line number of token
		/// </summary>
		private int tokenLine;

		/// <summary>
		/// Column number of token
		/// </summary>
		private int tokenColumn;

		/// <summary>
		/// Line number of current position
		/// </summary>
		private int line;

		/// <summary>
		/// Column position of current position
		/// </summary>
		private int column;

		/// <summary>
		/// Current Token, default to unknown
		/// </summary>
		private Token token;

		private bool parseCAML;
		
		private bool ignoreWhitespace;

		public Tokenizer(TextReader reader)
		{
			string input = reader.ReadToEnd();
			data = input.ToCharArray();
					
			pos = -1;
			tokenLine = line = 1;
			tokenColumn = column = 0;
			
			// Initial token, so the EOF check in Next has a token to test on the first call.
			token = new Token(TokenKind.UNKNOWN, 0, 0, string.Empty);
			ignoreWhitespace = true;
			
			Read();
		}


		public bool IgnoreWhitespace
		{
			get
			{
				return ignoreWhitespace;
			}
			set
			{
				ignoreWhitespace = value;
			}
		}

		public bool ParseCAML
		{
			get
			{
				return parseCAML;
			}
			set
			{
				parseCAML = value;
			}
		}

		public static Tokenizer FromString(string s)
		{
			StringReader reader = new StringReader(s);
			return new Tokenizer(reader);
		}

		/// <summary>
		/// lookahead <code>lookahead</code> characters
		/// </summary>
		/// <param name="lookahead">the number of characters to lookahead</param>
		protected char LA(int lookahead)
		{
			// Peeks relative to pos without moving; with 4 characters and pos 2, LA(1) is data[3]
			// and LA(2) is '\0'.
			if (pos + lookahead + 1 > data.Length)
				return '\0';

			return data[pos + lookahead];
		}

		protected void Read()
		{
			if (pos + 1 < data.Length)
			{
				++pos;
				++column;
				ch = data[pos];
				// A newline counts on the line it ends; column resets to 0 so the next character
				// is column 1.
				if (ch == '\n')
				{
					++line;
					column = 0;
				}
			}
			else if (pos + 1 == data.Length)
			{
				// Reading past the last character moves pos to data.Length, so CreateToken's slice
				// still includes that character; later calls leave pos there.
				ch = '\0'; // EOF;
				++pos;
				++column;
			}
			else
			{
				ch = '\0';
			}
		}
		protected void UnRead()
		{
			// Moves only pos and column back; ch and line keep their values.
			--pos;
			--column;
		}

		/// <summary>
		/// Read <code>count</code> characters,
		/// if <code>count</code> is greater than one then the line and column count will not
		/// be accurate.
		/// </summary>
		/// <param name="count"></param>
		protected void Read(int count)
		{
			for (int i = 0; i < count; ++i)
				Read();
		}


		public Token Next()
		{
			// After EOF every call returns that same token, so repeated calls keep yielding EOF.
			if (token.Kind == TokenKind.EOF)
				return token;

			// The token position is taken at the current character, before any case reads past it.
			tokenPos = pos;
			tokenLine = line;
			tokenColumn = column;

			for (;;) // everyone needs a little excercise
			{
				switch (ch)
				{
						// White Space, ignore
					case '\n':
					case '\r':
					case '\t':
					case ' ':
						// ReadWS consumes the whole run, including other char.IsWhiteSpace
						// characters; the start then moves past it and the loop dispatches on the
						// following character.
						ReadWS();
						tokenPos = pos;
						tokenLine = line;
						tokenColumn = column;
						continue;

					case ',':
						Read();
						CreateToken(TokenKind.COMMA);
						break;

					case '=':
						Read();
						if (ch == '=')
						{
							Read();
							CreateToken(TokenKind.EQUAL);
						}
						else
						{
							// A lone '=' is an error; only '==' yields EQUAL.
							throw new ParserException(rm.GetString("WFParser.AssignmentError"), token.Line, token.Column);
						}
						break;
					case '&':
						Read();
						if (ch == '&')
						{
							Read();
							CreateToken(TokenKind.AND);
						}
						else
						{
							// A single '&' or '|' becomes an UNKNOWN token with that one character
							// as text.
							CreateToken(TokenKind.UNKNOWN);
						}
						break;
					case '|':
						Read();
						if (ch == '|')
						{
							Read();
							CreateToken(TokenKind.OR);
						}
						else
						{
							CreateToken(TokenKind.UNKNOWN);
						}
						break;
					case '>':
						Read();
						if (ch == '=')
						{
							Read();
							CreateToken(TokenKind.GREATEREQUAL);
						}
						else
						{
							CreateToken(TokenKind.GREATER);
						}
						break;
					case '<':
						Read();
						if (ch == '=')
						{
							Read();
							CreateToken(TokenKind.LESSEQUAL);
						}
						else
						{
							CreateToken(TokenKind.LESSTHAN);
						}
						break;
					case '!':
						Read();
						if (ch == '=')
						{
							Read();
							CreateToken(TokenKind.NOTEQUAL);
						}
						else
						{
							CreateToken(TokenKind.NOT);
						}
						break;
					case '+':
						Read();
						CreateToken(TokenKind.PLUS);
						break;
					case '-':
						Read();
						CreateToken(TokenKind.MINUS);
						break;
					case '*':
						Read();
						CreateToken(TokenKind.TIMES);
						break;
					case '/':
						Read();
						CreateToken(TokenKind.DIVIDE);
						break;
					case '(':
						Read();
						CreateToken(TokenKind.LPAREN);
						break;
					case ')':
						Read();
						CreateToken(TokenKind.RPAREN);
						break;
					case '\0': // EOF
						CreateToken(TokenKind.EOF);
						break;
					case '0':
					case '1':
					case '2':
					case '3':
					case '4':
					case '5':
					case '6':
					case '7':
					case '8':
					case '9':
						// Numbers start only with a digit, so .5 begins with an UNKNOWN '.' token.
						ReadNumber();
						break;
					case '"':
					case '\'':
						// ReadString receives the opening quote so it closes only on the same kind
						// of quote.
						ReadString(ch);
						break;
					case '@': // read a CAML parameter
						Read();
						// Without ParseCAML, or without a following '[', the '@' alone becomes an
						// UNKNOWN token and the next character starts a new token.
						if (ch == '[' && parseCAML)
						{
							Read();
							ReadParm();
						}
						else
						{
							CreateToken(TokenKind.UNKNOWN);
						}
                        
						break;
					case '[': // bracketed identifier
						// Skipping '[' leaves tokenPos on it, so the identifier text keeps its
						// brackets, e.g. [Due Date].
						Read();
						ReadVar(true);
						break;
					default:
						if (char.IsLetter(ch))
						{
							ReadVar(false);
						} 
						else 
						{
							// Any other character is consumed as a one-character UNKNOWN token, so
							// scanning always advances.
							Read();
							CreateToken(TokenKind.UNKNOWN);
						}
						break;
				}

				// Each non-whitespace case ends the loop after creating one token.
				break;
			}

			if (ignoreWhitespace && token.Kind == TokenKind.WS)
				return Next();

			return token;
		}

		/// <summary>
		/// Starts at the first character after '[' and consumes through the closing ']', or stops
		/// at EOF. The token is typed STRING and its text, such as @[Title], begins at the '@'.
		/// </summary>
		protected void ReadParm()
		{
			bool end;
			do {
				end = false;
				if (ch == EOF) {
					break;
				}
				if (ch == ']') {
					end = true;
				}
				Read();
			} while (!end);
			CreateToken(TokenKind.STRING);
		}

		protected void ReadVar(bool escape)
		{
			// parse all identifer characters
			for(;;)
			{
				if (!escape)
				{
					// Plain identifiers run over letters, digits and underscores, so a_1 is one
					// token and a-1 is three.
					if (!char.IsLetterOrDigit(ch) && ch != '_')
					{
						break;
					}
					Read();
				}
				else
				{
					// Bracketed identifiers take any character up to and including ']', so spaces
					// are allowed inside.
					bool found = false;
					if (ch == EOF) {
						break;
					}
					if (ch == ']') {
						found = true;
					}
					Read();
					if (found) {
						break;
					}
				}
			}

			CreateToken(TokenKind.VAR);
		}

		protected void ReadString(char quoteChar)
		{
			// Skips the opening quote; the other quote character may appear inside, as in "it's",
			// and there are no escape sequences.
			Read();
			for(;;)
			{
				if (ch == quoteChar || ch == EOF)
					break;
				Read();
			}

			// Consumes the closing quote so that it becomes part of the token text.
			Read();

			CreateToken(TokenKind.STRING);
		}

		protected void ReadWS()
		{
			// skip all whitespace characters
			for(;;)
			{
				if (!char.IsWhiteSpace(ch))
					break;
				Read();
			}

			CreateToken(TokenKind.WS);
		}

		// Handles Scientific Notation
		protected void ReadNumber()
		{
			// For 1.5e-3, the digits and one '.' are read; at 'e', LA checks the sign and the
			// digit after it, and Read(3) takes e, - and 3 before any further digits.
			bool dot = false;
			bool exp = false;
			
			for(;;)
			{
				if (char.IsDigit(ch))
				{
					Read();
					// continue
				}
				else if(ch == '.' && !dot && !exp)
				{
					dot = true;
					Read();
				}
				else if ((ch == 'e' || ch == 'E') && !exp)
				{
					char c1 = LA(1);
					char c2 = LA(2);
					
					if ((c1 == '+' || c1 == '-') && char.IsDigit(c2))
					{
						Read(3);
						continue;
					}

					// Without a sign, an e followed by a digit takes two characters, as in 2e5.
					if (char.IsDigit(c1))
					{
						Read(2);
						continue;
					}

					// An 'e' not followed by an exponent ends the number, so 3ex gives 3 and then
					// the identifier ex.
					break;
				}
				else
				{
					break;
				}
			}

			CreateToken(TokenKind.NUMBER);
		}


		protected void CreateToken(TokenKind kind)
		{
			// Text is data from tokenPos up to but not including pos; at EOF pos equals tokenPos
			// and the text is empty.
			string str = pos - tokenPos > 0 ? new string(data, tokenPos, pos - tokenPos) : string.Empty;

			// special case for keywords and operators used in rules
			if (str.ToLower() == "true")
			{
				// true and false, in any letter case, become the numbers 1 and 0 whatever kind was
				// requested.
				token = new Token(TokenKind.NUMBER, tokenLine, tokenColumn, "1");
			}
			else if (str.ToLower() == "false")
			{
				token = new Token(TokenKind.NUMBER, tokenLine, tokenColumn, "0");
			}
			else if (str.ToLower() == "contains" && kind == TokenKind.VAR && parseCAML)
			{
				// contains and like become operators only for plain identifier tokens and only
				// when ParseCAML is set.
				token = new Token(TokenKind.CONTAINS, tokenLine, tokenColumn, str);
			}
			else if (str.ToLower() == "like" && kind == TokenKind.VAR && parseCAML)
			{
				token = new Token(TokenKind.LIKE, tokenLine, tokenColumn, str);
			}
			else
			{
				token = new Token(kind, tokenLine, tokenColumn, str);
			}
		}
	}
}
