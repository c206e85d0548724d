/*
 * Takes an object array of process definitions and returns an object array.
 */
namespace ZenteVex.Model
{
	public interface IProcessDefinitionFilter
	{
		object[] FilterProcessDefs(object[] theProcessDefs);
	}
}
