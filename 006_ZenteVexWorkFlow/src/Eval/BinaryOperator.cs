/*
 * Fourteen binary operators with implicit values from zero, so inserting a member renumbers those
 * after it.
 */
namespace ZenteVex.WorkFlow.Eval
{
	public enum BinaryOperator 
	{
		Plus,
		Minus,
		Times,
		Divide,
		Greater,
		LessThan,
		Equal,
		NotEqual,
		GreaterEqual,
		LessEqual,
		And,
		Or,
		Contains,
        Like
	}
}
