/*
 * Tests a keyed row in memory with DoMatch, or supplies a SQL expression string through
 * ReturnSqlExpression.
 */
namespace ZenteVex.Model
{
	public interface IWorkflowFilter
	{
		bool DoMatch(IKeyedCollection theRow);
		string ReturnSqlExpression();
	}
}
