/*
 * Returns a process definition filter selected by a type string.
 */
namespace ZenteVex.Model
{
	public interface IProcessDefinitionFilterFactory
	{
		IProcessDefinitionFilter GetFilter(string theType);
	}
}
