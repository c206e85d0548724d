/*
 * Maps an integer list type to a display name string.
 */
namespace ZenteVex.View
{
	public interface IListDisplayNameMap
	{
		string GetDisplayName( int theListType );
	}

}
