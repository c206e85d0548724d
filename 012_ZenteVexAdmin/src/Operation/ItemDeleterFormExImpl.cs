namespace ZenteVex.Admin.Operation
{
	using Microsoft.SharePoint;

	/// <summary>
	/// Deletes an archived form's list item; the list argument is not used.
	/// </summary>
	public class ItemDeleterFormExImpl : ItemDeleter
	{
		private SPListItem item;
		public ItemDeleterFormExImpl(SPListItem theItem){
			item = theItem;
		}
		public void DeleteItem(SPList theList){
			item.Delete();
		}
	}
}
