namespace Talberen.Central.Documents
{
    using System;
    using Talberen.Central.Components;
    using Talberen.Central.Client.Common;

    /// <summary>
    /// Query script file. Its metadata carries its title, version and the system usage level it runs at.
    /// </summary>
    public class QueryFileDoc : SiteFileDoc
    {
        #region Local Variables

        /// <summary>
        /// Stays NotDefined until Open finds a stored, non-empty level.
        /// </summary>
        private EnuQuerySystemUsageLevel _systemUsageLevel = EnuQuerySystemUsageLevel.NotDefined;

        #endregion

        #region properties

        public EnuQuerySystemUsageLevel SystemUsageLevel
        {
            get { return _systemUsageLevel; }
            set { _systemUsageLevel = value; }
        }

        protected override string[] MetaKeys
        {
            get { return new[] { "SystemUsageLevel" }; }
        }

        #endregion

        #region Constructor
        public QueryFileDoc()
            : this(null)
        {
        }

        public QueryFileDoc(IWindowsAuthentication winAuth)
            : base(winAuth, DocLib.EnuFileType.QueryFile, "QueryFileDoc", "QueryFiles", "Query File")
        {
        }
        #endregion

        /// <summary>
        /// There is only one key, so the key argument is not consulted.
        /// </summary>
        protected override string GetMetaValue(string key)
        {
            return _systemUsageLevel.ToString();
        }

        protected override void SetMetaValue(string key, string value)
        {
            // Enum.Parse throws on text that names no member. Open catches and logs it, and stops
            // reading the fields that follow.
            _systemUsageLevel = (EnuQuerySystemUsageLevel)Enum.Parse(typeof(EnuQuerySystemUsageLevel), value);
        }
    }
}
