/*
 * Token kinds with explicit values 0 to 24; EOF is zero and so is the default of an uninitialized
 * TokenKind.
 */
namespace ZenteVex.WorkFlow.Eval
{
	public enum TokenKind 
	{
		EOF = 0,
		NUMBER = 1,
		VAR = 2,
		WS = 3,
		STRING = 4,
		PLUS = 5,
		MINUS = 6,
		TIMES = 7,
		DIVIDE = 8,
		LPAREN = 9,
		RPAREN = 10,
		ASSIGN = 11,
		GREATER = 12,
		LESSTHAN = 13,
		EQUAL = 14,
		NOTEQUAL = 15,
		GREATEREQUAL = 16,
		LESSEQUAL = 17,
		AND = 18,
		OR = 19,
		NOT = 20,
		COMMA = 21,
		CONTAINS = 22,
        LIKE = 23,
        /// <summary>
        /// UNKNOWN holds the highest value, 24.
        /// </summary>
        UNKNOWN = 24
    }
}
