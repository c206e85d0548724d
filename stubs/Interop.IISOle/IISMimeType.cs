// Stand-in for the IIS ADSI type library interop (IISOle): one MIME map entry of IIS://localhost/MimeMap.
namespace IISOle
{
    public interface IISMimeType
    {
        string Extension { get; set; }
        string MimeType { get; set; }
    }

    public class MimeMapClass : IISMimeType
    {
        public string Extension { get; set; }
        public string MimeType { get; set; }
    }
}
