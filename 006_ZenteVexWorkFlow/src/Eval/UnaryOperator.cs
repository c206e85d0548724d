/*
 * Three unary operators, implicitly numbered 0 to 2 starting from Plus.
 */
namespace ZenteVex.WorkFlow.Eval
{
	public enum UnaryOperator 
	{
		Plus,
		Minus,
		Not
    }
}
