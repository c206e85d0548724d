/*
 * Processes an XSN path with a public path, expand flag, solution model, configuration and extra
 * temp directories, and returns a FormProcessorProcessReturn.
 */
namespace ZenteVex.Form
{
	public interface IFormProcessor
	{
		// Methods
		FormProcessorProcessReturn Process( string theXsnPath, string thePublicPath, bool theExpand, Talberen.Solution.ISolutionModel theSolutionModel, ZenteVex.SVCore.SVConfigurationContext theConfigurationContext, string[] theExtendedPublicTempDirectory );
	}
}
