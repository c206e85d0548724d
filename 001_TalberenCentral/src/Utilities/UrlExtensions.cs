namespace Talberen.Central.Utilities
{
    /// <summary>
    /// CombineUrl as the callers write it: siteUrl.CombineUrl(servicePath).
    /// </summary>
    public static class UrlExtensions
    {
        public static string CombineUrl(this string path1, string path2)
        {
            return CommonFunctions.CombineUrl(path1, path2);
        }
    }
}
