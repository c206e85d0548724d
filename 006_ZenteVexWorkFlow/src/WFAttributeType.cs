/*
 * Four short-backed attribute value types numbered 1 to 4; zero matches none.
 */
namespace ZenteVex.WorkFlow
{
	public enum WFAttributeType : 
		short
	{
		StringType = 1,
		NumberType = 2,
		BooleanType = 3,
		DateType = 4
    }
}
