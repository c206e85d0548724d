/*
 * Two directive kinds, save state or delete, with default values 0 and 1.
 */
namespace ZenteVex.View
{
	public enum DirectiveType
	{
		SaveState,
		Delete
	}
}
