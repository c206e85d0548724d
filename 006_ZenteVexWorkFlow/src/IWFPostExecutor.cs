/*
 * Single hook that runs with a workflow context and returns nothing.
 */
namespace ZenteVex.WorkFlow
{
	public interface IWFPostExecutor
	{
		void Execute(WFContext theContext);
	}
}
