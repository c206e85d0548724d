/*
 * Checks a file URL within a site and web given as GUID strings, and also exposes an UploadValid
 * flag.
 */
namespace ZenteVex.Model
{
	public interface IUploadValidator
	{
		// Properties
		bool UploadValid
		{
			// Methods
			get;
		}
		

		// Methods
		bool IsUploadValid( string theSiteGuidString, string theWebGuidString, string theFileUrl );
	}
}
