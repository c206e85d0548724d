/*
 * Describes an external web service: name, read-only pseudo name, file name, URL, an IsFile flag,
 * and user, password, domain and IsSpecifiedAccount settings.
 */
namespace Talberen.Solution
{
    public interface IThirdPartyWebservice : IGuidIdentifiable
    {
        string Name { set; get; }
        string FileName { set; get; }
        string PseudoName { get; }
        string URL { set; get; }
        bool IsFile { set; get; }
        string UserName { set; get; }
        string Password { set; get; }
        string Domain { set; get; }
        bool IsSpecifiedAccount { set; get; }
    }
}
