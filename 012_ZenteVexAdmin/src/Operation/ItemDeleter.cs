namespace ZenteVex.Admin.Operation
{
	using Microsoft.SharePoint;

	/// <summary>
	/// Removes one archived item from its list; queued while the list is read and run after.
	/// </summary>
	public interface ItemDeleter
	{
		void DeleteItem(SPList theList);
	}
}
