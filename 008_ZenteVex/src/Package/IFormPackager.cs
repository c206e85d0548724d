/*
 * Builds a package for a form and returns FormPackagerResults. The source is either supplied form,
 * attachment and process XML, or a list item found by URL and reference id. Flags choose the view,
 * read-only transformation, attachment inclusion and inline image embedding. GetDefaultExt returns
 * a default extension string.
 */
namespace ZenteVex.Package
{
	public interface IFormPackager
	{
		FormPackagerResults CreatePackageFromXml(
			string theUrl,
			string theFormXml,
			string theAttachmentXml,
			string theProcessXml,
			string theProcessXslFilename,
			string theReferenceId,
			string theViewName,
			bool theAutoTransformToReadOnly,
			bool useDefaultView,
			bool theEmbeddImagesInline);

		FormPackagerResults CreatePackageFromListItem(
			string theUrl,
			string theReferenceId,
			string theProcessXml,
			string theProcessXslFilename,
			string theViewName,
			bool theIncludeAttachments,
			bool theAutoTransformToReadOnly,
			bool useDefaultView,
			bool theEmbeddImagesInline);

		/// <summary>
		/// Same as the overload above, but with no process XML or XSL file name.
		/// </summary>
		FormPackagerResults CreatePackageFromListItem(
			string theUrl, 
			string theReferenceId,
			string theViewName,
			bool theIncludeAttachments,
			bool theAutoTransformToReadOnly,
			bool useDefaultView,
			bool theEmbeddImagesInline);

		string GetDefaultExt();
	}
}
