/*
 * Indexed collection of third-party web services, added as objects or built from fields with or
 * without account details, and checked for allowed or valid names, with reasons returned through
 * out messages.
 */
namespace Talberen.Solution
{
    public interface IThirdPartyWebserviceCollection
    {
        // Property
        IThirdPartyWebservice this[int i] { get; }

        // Method
        void AddWebservice(IThirdPartyWebservice pobjWebservice);
        IThirdPartyWebservice AddWebservice(string strName, string strFileName, string strURL, bool isFile, string strUserName, string strPassword, string strDomain, bool isSpecifiedAccount);
        IThirdPartyWebservice AddWebservice(string strName, string strFileName, string strURL, bool isFile);
        /// <summary>
        /// Removal uses the pseudo name, while other lookups can also use Name or FileName, so a
        /// caller must pass the key that matches the method.
        /// </summary>
        bool RemoveWebserviceByPseudoName(string pstrName);
        IThirdPartyWebservice GetWebserviceByPseudoName(string name);
        IThirdPartyWebservice GetWebserviceByName(string name);
        IThirdPartyWebservice GetWebserviceByFileName(string name);

        bool IsNameAllowed(string pstrName, out string theMessage);
        bool IsWebserviceWithValidName(string pstrWebserviceName, out string theMessage);
        int GetWebserviceCount();

    }
}
