namespace ZenteVex.SharePoint.Impl
{
	/// <summary>
	/// How the last process of an item ended (SVUtility.GetLastZenteVexVersionStatus): no process
	/// yet, one not decided, approved or rejected.
	/// </summary>
	public enum ZenteVexVersionStatus : short
	{
		None = 0,
		Pending = 1,
		Approved = 2,
		Rejected = 3
	}
}
