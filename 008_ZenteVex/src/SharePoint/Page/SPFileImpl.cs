namespace ZenteVex.SharePoint.Page
{
    using Microsoft.SharePoint;

    /// <summary>
    /// The current version of a SharePoint file, listed with its stored versions in the version
    /// history.
    /// </summary>
    public class SPFileImpl : ISPFileVersion
    {
        private SPFile file;

        public SPFileImpl(SPFile theFile)
        {
            file = theFile;
        }

        public string Label { get { return file.UIVersionLabel; } }
        public int ID { get { return file.UIVersion; } }
        public string Url { get { return file.Url; } }
        public System.DateTime Created { get { return file.TimeLastModified; } }
        public string CreatedBy { get { return file.ModifiedBy == null ? "" : file.ModifiedBy.Name; } }
        public int Size { get { return (int)file.Length; } }
        public string CheckInComment { get { return file.CheckInComment; } }
    }
}
