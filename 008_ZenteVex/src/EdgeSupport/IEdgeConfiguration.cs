/*
 * Maps an HTTP request to edge host names, and a host to credential strings.
 */
using System.Web;


namespace ZenteVex.EdgeSupport
{
	public interface IEdgeConfiguration
	{
		string[] GetEdgeHosts( HttpRequest theRequest);
        string[] GetCredentials(string theHost);
	}
}
