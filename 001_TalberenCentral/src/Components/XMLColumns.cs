namespace Talberen.Central.Components
{
    /// <summary>
    /// Stores columns of .xml file.
    /// </summary>
    public struct XMLColumns
    {
        /// <summary>
        /// FilePath
        /// </summary>
        public const string FilePath = "FilePath";

        /// <summary>
        /// FileVersion
        /// </summary>
        public const string FileVersion = "FileVersion";

        /// <summary>
        /// FileName
        /// </summary>
        public const string FileName = "FileName";

        /// <summary>
        /// LinkFileName
        /// </summary>
        public const string LinkFileName = "LinkFileName";

        /// <summary>
        /// TCode
        /// </summary>
        public const string TCode = "TCode";

        /// <summary>
        /// DataReviewProcess
        /// </summary>
        public const string DataReviewProcess = "DataReviewProcess";

        /// <summary>
        /// LocalPath
        /// </summary>
        public const string LocalPath = "LocalPath";

        /// <summary>
        /// InputFiles
        /// </summary>
        public const string InputFiles = "InputFiles";

        /// <summary>
        /// TablesUsed
        /// </summary>
        public const string TablesUsed = "TablesUsed";

        /// <summary>
        /// RecordingMode
        /// </summary>
        public const string RecordingMode = "RecordingMode";

        /// <summary>
        /// IsDocumentUploadType
        /// </summary>
        public const string IsDocumentUploadType = "IsDocumentUploadType";
    }

}
