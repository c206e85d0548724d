/*
 * Read-only performer contract with five string getters and no setters.
 */
namespace ZenteVex.WorkFlow
{
	public interface IPerformer
	{
		string Name
		{
			get;
		}

        string Email
        {
            get;
        }

		string FullName
		{
			get;
		}

		string Key
		{
			get;
		}

        string PerformerDefName
        {
            get;
        }
	}
}
