namespace Talberen.Central.Components
{
    public partial class ServerControlledFeatures
    {
        //When New Columns are added this needs to be modified in that case
        //When switching Databse this needs to be modified ,means the columns
        public struct Columns
        {
            /// <summary>
            /// These must match the column names of the feature table the server returns.
            /// CanUseFeature reads CONTROLLEDBYSERVER and DEFAULTVALUE by these names.
            /// </summary>
            public const string CLIENTFEATUREID = "CLIENTFEATUREID";
            public const string CATEGORY = "CATEGORY";
            public const string FEATURE = "FEATURE";
            public const string DATATYPE = "DATATYPE";
            public const string FEATUREKEY = "FEATUREKEY";
            public const string CONTROLLEDBYSERVER = "CONTROLLEDBYSERVER";
            public const string DEFAULTVALUE = "DEFAULTVALUE";
        }
    }
}
