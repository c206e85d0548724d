/*
 * Internal states whose values default to 0, 1 and 2 for Query, Contents and Footer.
 */
namespace ZenteVex.View
{
	internal enum StateType
	{
		Query,
		Contents,
		Footer
	};
}
