using System.IO;

namespace ZenteVex.Tools
{
	/// <summary>
	/// Installation step that adds a web part package with stsadm; Uninstall deletes it.
	/// </summary>
	public class InstallationStepAddWPPackImpl : InstallationStepCommandLineImpl
	{
		public InstallationStepAddWPPackImpl()
		{
		}

		public InstallationStepAddWPPackImpl(string theStsadmPath, string theWPPackFilename, bool isDryRun)
			: base(theStsadmPath, "-o addwppack -filename \"" + theWPPackFilename + "\" -globalinstall",
				theStsadmPath, "-o deletewppack -name \"" + Path.GetFileName(theWPPackFilename) + "\"", isDryRun)
		{
		}
	}
}
