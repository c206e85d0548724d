namespace Talberen.Central.Documents
{
    using Talberen.Central.Components;
    using Talberen.Central.Client.Common;

    /// <summary>
    /// Transaction data template: the empty data file layout published for a transaction script.
    /// </summary>
    public class TxTemplateDoc : SiteFileDoc
    {
        #region Local Variables

        private string _shuttleFilePath = string.Empty;
        private string _shuttleFileVersion = string.Empty;

        #endregion

        #region properties

        public string ShuttleFilePath
        {
            get { return _shuttleFilePath; }
            set { _shuttleFilePath = value; }
        }
        public string ShuttleFileVersion
        {
            get { return _shuttleFileVersion; }
            set { _shuttleFileVersion = value; }
        }

        protected override string[] MetaKeys
        {
            // These names match TxDataFileDoc's keys, so a template and its data files use the
            // same site columns.
            get { return new[] { "ShuttleFilePath", "ShuttleFileVersion" }; }
        }

        #endregion

        #region Constructor
        public TxTemplateDoc()
            : this(null)
        {
        }

        public TxTemplateDoc(IWindowsAuthentication winAuth)
            : base(winAuth, DocLib.EnuFileType.Template, "DataTemplateDoc", "DataTemplates", "Data Template")
        {
        }
        #endregion

        protected override string GetMetaValue(string key)
        {
            // Any key other than ShuttleFilePath maps to the version, so a third key needs its own
            // branch here and in SetMetaValue.
            return key == "ShuttleFilePath" ? _shuttleFilePath : _shuttleFileVersion;
        }

        protected override void SetMetaValue(string key, string value)
        {
            if (key == "ShuttleFilePath")
                _shuttleFilePath = value;
            else
                _shuttleFileVersion = value;
        }
    }
}
