/*
 * A GUID-identified script with web-service name and description, a WSDL URL, an overwrite flag,
 * SAP server and client settings, and posting options, whose Publish returns a string.
 */
namespace Talberen.Solution
{
    public interface ITalberenScript : IGuidIdentifiable
    {

        string ScriptName { get; }

        string WebServiceName { set; get; }

        string WebServiceDescription { set; get; }

        string WsdlUrl { set; get; }

        bool IsOverwriteAllowed { set; get; }

        // Server Config
        string SapServer { get; set; }
        string SapClient { get; set; }

        bool SystemPostOrDelegate { get; set; }
        string SystemPostUserName { get; set; }

        string Publish();
    }
}
