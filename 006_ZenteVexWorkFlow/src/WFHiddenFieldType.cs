/*
 * Three short-backed hidden-field modes numbered 1 to 3; zero matches none.
 */
namespace ZenteVex.WorkFlow
{
	public enum WFHiddenFieldType : 
		short
	{
		None = 1,
		Auto = 2,
		List = 3
    }
}
