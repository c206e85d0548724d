/*
 * Each value is a separate bit, so an int such as 5 can carry Approved and Rejected together.
 */
namespace ZenteVex.View
{
	public enum TreeFactoryDisplayType : short
	{
		Approved = 1,
		Pending  = 2,
		Rejected = 4
	}
}
