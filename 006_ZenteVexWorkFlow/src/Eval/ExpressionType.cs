/*
 * Expression node kinds, implicitly numbered from zero in declaration order.
 */
namespace ZenteVex.WorkFlow.Eval
{
	public enum ExpressionType
	{
		BinaryExpression,
		UnaryExpression,
		Identifier,
		Assignment,
		FunctionCall,
		Literal,
		LiteralString
    }
}
