/*
 * Four short-backed disposition outcomes; zero, the default value, is Completed.
 */
namespace ZenteVex.WorkFlow
{
	public enum DispositionType : 
		short
	{
        Completed = 0,
        Approved = 1,
        Rejected = 2,
        ReSubmit = 3
    }
}
