namespace ZenteVex.SharePoint.Page
{
    using Microsoft.SharePoint;

    /// <summary>
    /// A stored (earlier) version of a SharePoint file, for the version history.
    /// </summary>
    public class SPFileVersionImpl : ISPFileVersion
    {
        /// <summary>
        /// Every property reads the SPFileVersion at call time, and nothing is cached.
        /// </summary>
        private SPFileVersion version;

        public SPFileVersionImpl(SPFileVersion theVersion)
        {
            version = theVersion;
        }

        public string Label { get { return version.VersionLabel; } }
        public int ID { get { return version.ID; } }
        public string Url { get { return version.Url; } }
        public System.DateTime Created { get { return version.Created; } }
        /// <summary>
        /// A null CreatedBy gives an empty name, as SPFileImpl does for ModifiedBy.
        /// </summary>
        public string CreatedBy { get { return version.CreatedBy == null ? "" : version.CreatedBy.Name; } }
        public int Size { get { return (int)version.Size; } }
        public string CheckInComment { get { return version.CheckInComment; } }
    }
}
