/*
 * Three short-backed comment modes numbered 1 to 3; zero matches none.
 */
namespace ZenteVex.WorkFlow
{
	public enum WFCommentType : short
	{
		None = 1,
		Always = 2,
		OnReject = 3
    }
}
