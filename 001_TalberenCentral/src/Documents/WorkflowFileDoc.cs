namespace Talberen.Central.Documents
{
    using System;
    using Talberen.Central.Components;
    using Talberen.Central.Client.Common;

    /// <summary>
    /// Workflow package (.wssln) published to the site's workflow package library.
    /// </summary>
    public class WorkflowFileDoc : SiteFileDoc
    {
        #region Local Variables

        private string _localPath = string.Empty;
        private bool _runable;

        #endregion

        #region properties

        /// <summary>
        /// LocalPath is kept in memory only; Runable is the one value written to and read from the
        /// site.
        /// </summary>
        public string LocalPath
        {
            get { return _localPath; }
            set { _localPath = value; }
        }
        public bool Runable
        {
            get { return _runable; }
            set { _runable = value; }
        }

        protected override string[] MetaKeys
        {
            get { return new[] { "Runable" }; }
        }

        #endregion

        #region Constructor
        public WorkflowFileDoc()
            : this(null)
        {
        }

        public WorkflowFileDoc(IWindowsAuthentication winAuth)
            : base(winAuth, DocLib.EnuFileType.WorkflowPackages, "WorkflowFileDoc", "WorkflowPackages", "Workflow Package")
        {
        }
        #endregion

        protected override string GetMetaValue(string key)
        {
            // bool.ToString gives "True" or "False", which SetMetaValue's Convert.ToBoolean reads
            // back.
            return _runable.ToString();
        }

        protected override void SetMetaValue(string key, string value)
        {
            // Text other than true or false, in any case, throws FormatException; Open logs it.
            _runable = Convert.ToBoolean(value);
        }
    }
}
