/*
 * Two int-backed definition kinds; Process is zero and so is the default.
 */
namespace ZenteVex.WorkFlow
{
	public enum WFDefinitionType
	{
		Process = 0,
		AdHoc = 1
	}
}
