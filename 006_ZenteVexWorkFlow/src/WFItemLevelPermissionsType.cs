/*
 * Three short-backed permission modes; None is zero and so is the default.
 */
namespace ZenteVex.WorkFlow
{
	public enum WFItemLevelPermissionsType : 
		short
	{
		None = 0,
		Add = 1,
		Replace = 2
    }
}
