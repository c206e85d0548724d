/*
 * Overflow handling modes passed to ITreeFactory.GetTree, with default values 0 to 3.
 */
namespace ZenteVex.View
{
	public enum OverflowBehaviorType
	{
		AllPages,
		DetailView,
		PreviousAndNext,
		Scrolling
	};
}
