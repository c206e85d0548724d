// Stand-in for the HTML document COM interop (Microsoft.mshtml): the base interfaces that 021's embedded
// IHTMLDocument2 and IHTMLElement name, with their COM interface IDs and no members (the product calls none).
using System.Runtime.InteropServices;

namespace mshtml
{
    [ComImport, Guid("626FC520-A41E-11CF-A731-00A0C9082637")]
    public interface IHTMLDocument
    {
    }

    [ComImport, Guid("3050F25E-98B5-11CF-BB82-00AA00BDCE0B")]
    public interface IHTMLStyle
    {
    }
}
