namespace ZenteVex.Admin.Operation
{
	/// <summary>
	/// One admin command, built by OperationImplFactory and run by svadm, the farm timer job and
	/// the admin web site.
	/// </summary>
	public interface IOperation
	{
		void Execute();
	}
}
