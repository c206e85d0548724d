/*
 * Turns the token stream of a Tokenizer into an Expression tree by recursive descent, with one
 * method per precedence level from assignment down to primary terms. The current token is held in
 * a field that every method inspects and then advances with Read. Each method therefore starts
 * with its first token already loaded and leaves behind the first token it did not consume. Parse
 * loads that first token, parses one assignment expression and then requires EOF, so trailing
 * input raises ParserException. Binary levels loop to build left-associative trees, while
 * assignment and unary operators recurse and nest to the right.
 */
using System.Text;
using System.Reflection;

using ZenteVex;
using ZenteVex.SVCore;
using ZenteVex.WorkFlow.Eval;

namespace ZenteVex.WorkFlow.Eval
{
/// <summary>
/// CAML Parser
/// </summary>
public class Parser
{
	static SVLogger logger = SVLogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType.ToString());
	static SVLogger trace_logger = SVLogManager.GetLogger("Trace." + MethodBase.GetCurrentMethod().DeclaringType.ToString());
	static SVLogger timer_logger = SVLogManager.GetLogger("Timer." + MethodBase.GetCurrentMethod().DeclaringType.ToString());
	
	/// <summary>
	/// Error message formats are looked up by key in the WorkFlowDef resources of this assembly.
	/// </summary>
	private static System.Resources.ResourceManager rm = new System.Resources.ResourceManager("ZenteVex.WorkFlow.WorkFlowDef",
			System.Reflection.Assembly.GetExecutingAssembly());

	/// <summary>
	/// Tokenizier for the input text
	/// </summary>
	private Tokenizer tokenizer;
	/// <summary>
	/// Current Token
	/// </summary>
	private Token token;

	/// <summary>
	/// Look ahead token
	/// </summary>
	private Token next = null;


	/// <summary>
	/// Constructor
	/// </summary>
	public Parser(Tokenizer tokenizer)
	{
		this.tokenizer = tokenizer;
	}

	/// <summary>
	/// Read the next token.  Get the token from the look ahead buffer if it is not empty.
	/// </summary>
	protected bool Read()
	{
		// A token stored by LA is consumed first, so a peek does not lose it.
		if (next != null )
		{
			token = next;
			next = null;
		}
		else {
			token = tokenizer.Next();
		}
		// The result is false once EOF is reached; callers here ignore it and test token.Kind
		// instead.
		return token.Kind != TokenKind.EOF;
	}
	
	/// <summary>
	/// Look Ahead (by one token)
	/// </summary>
	protected Token LA()
	{
		// Peeks without changing token; the following Read returns this stored token.
		next = tokenizer.Next();
		return next;
	}

	/// <summary>
	/// Read the next token and throw an exception if the token does not match the expected token kind
	/// </summary>
	protected bool Read(TokenKind kind)
	{
		// Validates the token that is already current, then advances; in f(a) the ')' is checked
		// and the token after it becomes current.
		if (token.Kind != kind)
		{
			string fmt = rm.GetString("WFParser.UnexpectedTokenError");
			string msg = string.Format(fmt, 
				token.Kind.ToString(), 
				token.Str.ToString(),
				kind.ToString());
			throw new ParserException(msg, token.Line, token.Column);
		}
		
		token = tokenizer.Next();
		return token.Kind != TokenKind.EOF;
	}

	public Expression Parse()
	{
		logger.Info("Enter Parse");
		Read();
		Expression expr = AssignmentExpr();
		// EOF is accepted only when all input was used; for 'a b' the token b remains current and
		// raises ParserException.
		Read(TokenKind.EOF);
		logger.Info("Exit Parse");
		return expr;

	}

	/// <summary>
	/// Parse an Assignment Expression
	/// </summary>
	private Expression AssignmentExpr()
	{
		Expression left = LogicalExpr();
		// Assignment is right-associative: a = b = c recurses to give a = (b = c).
		if (token.Kind == TokenKind.ASSIGN)
		{
			Read();
			Expression right = AssignmentExpr();
			left = new Assignment(left.Line, left.Column, left, right);
		}
		
		return left;
	}

	/// <summary>
	/// Parse a logical expression (AND | OR)
	/// </summary>
	private Expression LogicalExpr()
	{
		Expression left = RelationExpr();

		// AND and OR share one level, so a && b || c groups as (a && b) || c.
		while (token.Kind == TokenKind.AND || token.Kind == TokenKind.OR)
		{
			// Placeholder only; the loop condition admits just AND or OR, and the switch replaces
			// it in both cases.
			BinaryOperator op = BinaryOperator.Plus;
	
			// determine the binary operator
			switch (token.Kind)
			{
				case TokenKind.AND:
					op = BinaryOperator.And;
					break;
				case TokenKind.OR:
					op = BinaryOperator.Or;
					break;
			}

			Read();
			Expression right = RelationExpr();
			left = new BinaryExpression(left.Line, left.Column, left, op, right);
		}

		return left;
	}

	/// <summary>
	/// Parse a relation expression: e.g. a >= b
	/// </summary>
	private Expression RelationExpr()
	{
		Expression left = AddExpr();

		// Relations chain left to right as well: a < b < c parses as (a < b) < c.
		while (
			token.Kind == TokenKind.LESSEQUAL
			|| token.Kind == TokenKind.LESSTHAN
			|| token.Kind == TokenKind.GREATER
			|| token.Kind == TokenKind.GREATEREQUAL
			|| token.Kind == TokenKind.EQUAL
			|| token.Kind == TokenKind.NOTEQUAL
			|| token.Kind == TokenKind.CONTAINS
			|| token.Kind == TokenKind.LIKE
			)
		{
			BinaryOperator op = BinaryOperator.Plus;

			// determine the binary operator
			switch (token.Kind)
			{
				case TokenKind.LESSEQUAL:
					op = BinaryOperator.LessEqual;
					break;
				case TokenKind.LESSTHAN:
					op = BinaryOperator.LessThan;
					break;
				case TokenKind.GREATER:
					op = BinaryOperator.Greater;
					break;
				case TokenKind.GREATEREQUAL:
					op = BinaryOperator.GreaterEqual;
					break;
				case TokenKind.EQUAL:
					op = BinaryOperator.Equal;
					break;
				case TokenKind.NOTEQUAL:
					op = BinaryOperator.NotEqual;
					break;
				case TokenKind.CONTAINS:
					op = BinaryOperator.Contains;
					break;
				case TokenKind.LIKE:
					op = BinaryOperator.Like;
					break;
			}

			Read();
			Expression right = AddExpr();
			left = new BinaryExpression(left.Line, left.Column, left, op, right);
		}

		return left;
	}

	/// <summary>
	/// Parse an Additive Expression
	/// </summary>
	private Expression AddExpr()
	{
		Expression left = TimesExpr();

		// Left-associative: a - b - c builds ((a - b) - c), and each new node takes the line and
		// column of its leftmost operand.
		while (token.Kind == TokenKind.PLUS || token.Kind == TokenKind.MINUS)
		{
			BinaryOperator op = (token.Kind == TokenKind.PLUS)? BinaryOperator.Plus : BinaryOperator.Minus;
			Read();
			Expression right = TimesExpr();
			left = new BinaryExpression(left.Line, left.Column, left, op, right);
		}
		return left;
	}

	/// <summary>
	/// Multiplicative Expression
	/// </summary>
	private Expression TimesExpr()
	{
		Expression left = UnaryExpr();

		while (token.Kind == TokenKind.TIMES || token.Kind == TokenKind.DIVIDE)
		{
			BinaryOperator op = (token.Kind == TokenKind.TIMES)? BinaryOperator.Times : BinaryOperator.Divide;
			Read();
			Expression right = UnaryExpr();
			left = new BinaryExpression(left.Line, left.Column, left, op, right);
		}
		return left;
	}

	/// <summary>
	/// Unary Expression
	/// </summary>
	private Expression UnaryExpr()
	{
		Expression left = null;
		if (token.Kind == TokenKind.PLUS || token.Kind == TokenKind.MINUS || token.Kind == TokenKind.NOT)
		{
			int line = token.Line;
			int column = token.Column;
			// The operator's position is saved before Read moves on; Plus or Minus is chosen here
			// and NOT overrides it.
			UnaryOperator op = (token.Kind == TokenKind.PLUS)? UnaryOperator.Plus : UnaryOperator.Minus;

			if (token.Kind == TokenKind.NOT)
			{
				op = UnaryOperator.Not;
			}
			Read();
            
			// Recursing allows stacked operators, so - -x and !!x nest; a negative literal such as
			// -5 becomes Minus applied to the literal 5.
			Expression e = UnaryExpr();
			left = new UnaryExpression(line, column, op, e);
		}
		else
		{
			left = PrimaryExpr();
		}
		return left;
	}

	/// <summary>
	/// Primary Expression
	/// </summary>
	private Expression PrimaryExpr()
	{
		Expression left = null;
		if (token.Kind == TokenKind.NUMBER)
		{
			// Uses the invariant number format, since the tokenizer only ever uses '.' as
			// the decimal point.
			double num = double.Parse(token.Str, System.Globalization.CultureInfo.InvariantCulture);
			left = new Literal(token.Line, token.Column, num);
			Read();
		}
		else if(token.Kind == TokenKind.STRING)
		{
			string val = null;
			// Quoted strings lose their first and last characters, so 'abc' yields abc; CAML
			// parameters such as @[Title] start with '@' and are kept whole.
			if ( (token.Str.Substring(0, 1) == "\"") || (token.Str.Substring(0, 1) == "'") ) {
				val = token.Str.Substring(1, token.Str.Length-2);
			} else {
				val = token.Str;
			}
			left = new LiteralString(token.Line, token.Column, val);
			Read();
		}
		else if(token.Kind == TokenKind.VAR)
		{
			string id = token.Str;
			left = new Identifier(id, token.Line, token.Column);
			Read();
			// An identifier directly followed by '(' becomes a function call under that
			// identifier's name.
			if (token.Kind == TokenKind.LPAREN)
			{
				Read();
				ExpressionList args = ReadExpressionList();
				Read(TokenKind.RPAREN);
				left = new FunctionCall(left.Line, left.Column, ((Identifier) left).Name, args);
			}
		}
		else if (token.Kind == TokenKind.LPAREN)
		{
			Read();
			// Parentheses reopen the full grammar, including assignment, and add no node of their
			// own.
			left = AssignmentExpr();
			Read(TokenKind.RPAREN);
		}
		else
		{
			// Any other token, including EOF where an operand is needed, is reported with its kind
			// and text as EvalException rather than ParserException.
			string msg = string.Format(rm.GetString("WFParser.UnexpectedTokenError2"), 
										token.Kind.ToString(), 
										token.Str);
			throw new EvalException(msg, token.Line, token.Column);
		}

		return left;
	}

	/// <summary>
	/// Read a list of expressions
	/// </summary>
	private ExpressionList ReadExpressionList()
	{
		ExpressionList list = new ExpressionList();
		// Stops at ')' without consuming it, because PrimaryExpr reads the ')' itself; f() gives
		// an empty list.
		while (token.Kind != TokenKind.RPAREN)
		{
			// Every argument after the first needs a preceding comma; in f(a b) the b fails
			// Read(COMMA), and EOF inside the list fails the same way.
			if (list.Count > 0)
				Read(TokenKind.COMMA);
			Expression expr = AssignmentExpr();
			list.Add(expr);
		}

		return list;
	}
}
}
