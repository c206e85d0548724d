/*
 * Named tree exposing its root, markup, overflow flag, count and markup that wraps given contents.
 */
namespace ZenteVex.View
{
	public interface ITree
	{
		string Name { get; }

		INode Root { get; }
		string Markup { get; }
		bool Overflow { get; }
		int GetCount();
		string GetMarkup(string theContents);
	}
}
