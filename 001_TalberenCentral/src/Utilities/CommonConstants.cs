namespace Talberen.Central.Utilities
{
    /// <summary>
    /// Constants shared by the documents.
    /// </summary>
    public static class CommonConstants
    {
        /// <summary>
        /// Server releases before 10.0, for comparison with License.ServerVersion.
        /// </summary>
        public static class EnumServerVersion
        {
            public const Talberen.Central.Client.Common.EnumServerVersion V5_0 = Talberen.Central.Client.Common.EnumServerVersion.V5_0;
            public const Talberen.Central.Client.Common.EnumServerVersion V5_0_1_6 = Talberen.Central.Client.Common.EnumServerVersion.V5_0_1_6;
            public const Talberen.Central.Client.Common.EnumServerVersion V6_x = Talberen.Central.Client.Common.EnumServerVersion.V6_x;
        }
    }
}
