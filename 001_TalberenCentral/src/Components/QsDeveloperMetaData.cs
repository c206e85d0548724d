namespace Talberen.Central.Components
{
    /// <summary>
    /// Query developer settings of the user's proficiency level, filled by Roles.
    /// </summary>
    public struct QsDeveloperMetaData
    {
        public bool JoinCreationDeletionAllowed;
        public bool ClusterPoolJoinsAllowed;
        public bool AllowManualJoinMismatchField;
        public int MaxTablesInQB;
        public bool IsDDA;
        public bool IsSystemPostDesignerQuery;
        public bool EnableLeftOuterJoin;
        public bool EnableQueryCreationOnInfoset;
    }
}
