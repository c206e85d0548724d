/*
 * Five short-backed delegation match rules; All is zero and so is the default.
 */
namespace ZenteVex.WorkFlow
{
	public enum WFDelegationType : 
		short
	{
		All = 0,
		NameStartsWith = 1,
		NameEndsWith = 2,
		NameContains = 3,
		ExtendedAttributesMatch = 4
    }
}
