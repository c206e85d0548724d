/*
 * Builds resource paths under a fixed web directory; getResourcePath("a.js") gives
 * "/wpresources/ZenteVex/a.js", always adding one slash between them.
 */
using System.Web;

namespace ZenteVex.Core
{
	public class Utility
	{
	    public static string ResourceDirectory
        {
		    get
            {
                return "/wpresources/ZenteVex";
            }
        }
		public static string getResourcePath(string theResource)
		{
			return ResourceDirectory + "/" + theResource;
		}

		public Utility()
		{
			
		}
	}
}
