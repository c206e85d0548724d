/*
 * Deletes one version of a SharePoint file when it is built with a nonzero version ID, and deletes
 * the file's whole list item otherwise.
 */
namespace ZenteVex.Admin.Operation
{
	using Microsoft.SharePoint;

	public class ItemDeleterDocExImpl : ItemDeleter
	{
		private SPFile file;
		private int id;
		public ItemDeleterDocExImpl(SPFile theFile){
			file = theFile;
			id = 0;
		}
		public ItemDeleterDocExImpl(SPFile theFile, int theId){
			file = theFile;
			id = theId;
		}
		public void DeleteItem(SPList theList){
			if(id != 0){
				file.Versions.DeleteByID(id);
			}else{
				file.Item.Delete();
			}
		}
	}
}
