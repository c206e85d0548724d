namespace ZenteVex.SVCore
{
    public class SVConstants
    {
        /// <summary>
        /// The display name of the forms library, used to find it by name.
        /// </summary>
        public static readonly string       FORMSLIBRARY_NAME           =   "Forms";                // display name of form xml library
        /// <summary>
        /// List type numbers for the forms library and the datasheet-view document library, as
        /// noted on each line.
        /// </summary>
        public static readonly int          SPLISTTYPE_FORMS            =   32111;                  // Specifies a form library
        public static readonly int          SPLISTTYPE_DOCEX            =   32109;                  // Specifies a document library viewed with the Datasheet view.

        /// <summary>
        /// The "ows_" form is the field name as it shows in list row data. The names below have no
        /// prefix and are used as document library field names.
        /// </summary>
        public static readonly string       SPFIELD_FILENAME            =   "ows_LinkFilename";
        public static readonly string       SPFIELD_DOCLIBFILENAME      =   "LinkFilename";
        public static readonly string       SPFIELD_DOCLIBSERVERURL     =   "ServerUrl";
        public static readonly string       SPFIELD_DOCLIBCHECKEDOUTTITLE =   "LinkCheckedOutTitle";

        /// <summary>
        /// Values run 1 to 3, with 3 meaning both after and during.
        /// </summary>
        public enum PhaseGateLinkDisplayType: short
        {
            AfterProcess                =    1,
            DuringProcess               =   2,
            AfterAndDuringProcess       =   3
        }

        /// <summary>
        /// Process status codes as WFPROCESS.Status and ProcessView.ProcessStatusCode hold them
        /// (the workflow engine's WFProcessState values).
        /// </summary>
        public enum ProcessStatus : short
        {
            Running                     =   2
        }

        /// <summary>
        /// The status codes a process ends with when approved or rejected, used to find the last
        /// process of either kind.
        /// </summary>
        public enum ProcessType : short
        {
            ApprovalProcess             =   5,
            RejectionProcess            =   6
        }
    }

}
