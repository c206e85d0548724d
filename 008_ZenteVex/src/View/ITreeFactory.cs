/*
 * Builds one ITree from a WFContext and many options. These are the table id, retrieve and display
 * limits, page, filters, processing and display type as ints, root folder, mode, column titles and
 * indexes, view name, a name generator with its description, an edge XmlDocument, an extensions
 * flag, the overflow behavior and the date format.
 */
namespace ZenteVex.View
{
	using ZenteVex.SVCore;
	using ZenteVex.WorkFlow;
	using System.Xml;


	public interface ITreeFactory
	{
		ITree GetTree(
			WFContext theContext,
			string theName,
			string theTableId,
			int theMaxRetrieve,
			int theMaxDisplay,
			int thePage,
			string[] theFilters,
			int theProcessingType,
			string theRootFolder,
			string theMode,
			int theDisplayType,
			string[] theColumnTitles,
			string[] theColumnIndexes,
			string theViewName,
			string theManualNameGenerator,
			string theManualNameGeneratorDescription, 
			XmlDocument theEdgeXmlDocument,
			bool showExtensions,
			OverflowBehaviorType theOverflowBehavior,
			string theDateFormat);
	}
}
