/*
 * Three short-backed performer kinds numbered 1 to 3; zero matches none.
 */
namespace ZenteVex.WorkFlow
{
	public enum WFPerformerType : 
		short
	{
		Person = 1,
		PersonFromRole = 2,
		TeamFromRole = 3
    }
}
