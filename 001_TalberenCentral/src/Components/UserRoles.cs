using Talberen.Central.WebProxy;

namespace  Talberen.Central.Components
{
    /// <summary>
    /// This class will return the User Roles Assigned to SharePoint User / WindowsUser
    /// from WSS_eShuttle_Settings
    /// </summary>
    public class UserRoles
    {
        #region Private Variables
        /// <summary>
        /// Each flag starts false, so a role not set by the loader grants nothing.
        /// </summary>
        private bool _developer = false; //User can view, create, edit and delete TxShuttle,Design Package files
        private bool _qsReviewer = false; //User can view, create, edit qSheet files

        private bool _shuttleReviewer = false; //User can view, create, edit and delete TxShuttle files, Design Package files and qSheets
        private bool _dataReviewer = false;    //User can view, create, edit and delete TxShuttle, Data, QSheets and Design Package files

        private bool _runner = false;    //User can view, create, edit and delete all TxShuttle, Data and QSheet files. 

        private bool _qsDeveloper = false; //User can view create edit delete all files of qsheet/txshuttle & edit delete own design package files

        private bool _qsRunner = false; //has right to edit/view all TxShuttle and QSheet files

        private bool _qsDDA = false;  //has right to view/create/edit/delete TxShuttle, Data, QSheets

        private bool _eShuttleSiteAdmin = false;
        private bool _eShuttleLicenseAdmin = false;

        private bool _systemPostdesigner = false;
        private bool _systemPostdesignerQuery = false;
        private bool _accessdeveloper = false; //User can view, create, edit and delete WFshuttle Package files
        #endregion
        #region Properties
        /// <summary>
        /// Has Designer Rights
        /// </summary>
        public bool Developer
        {
            get { return _developer; }
            set { _developer = value; }
        }

        /// <summary>
        /// Has ShuttleReviewer Rights
        /// </summary>
        public bool ShuttleReviewer
        {
            get { return _shuttleReviewer; }
            set { _shuttleReviewer = value; }
        }
        /// <summary>
        /// Has DataReviewer Rights
        /// </summary>
        public bool DataReviewer
        {
            get { return _dataReviewer; }
            set { _dataReviewer = value; }
        }
        /// <summary>
        /// Has Runner Rights
        /// </summary>
        public bool Runner
        {
            get { return _runner; }
            set { _runner = value; }
        }

        /// <summary>
        /// Has Query Sheet Designer Rights
        /// </summary>
        public bool QsDeveloper
        {
            get { return _qsDeveloper; }
            set { _qsDeveloper = value; }
        }
        /// <summary>
        /// Has Query Sheet Runner Rights
        /// </summary>
        public bool QsRunner
        {
            get { return _qsRunner; }
            set { _qsRunner = value; }
        }
        /// <summary>
        /// Has Query Sheet Designer And Developer Rights
        /// </summary>
        public bool QsDDA
        {
            get { return _qsDDA; }
            set { _qsDDA = value; }
        }
        /// <summary>
        /// Has Query Sheet Reviewer Rights
        /// </summary>
        public bool QsReviewer
        {
            get { return _qsReviewer; }
            set { _qsReviewer = value; }
        }
        /// <summary>
        /// Has eShuttle SiteAdminstrator Rights
        /// </summary>
        public bool EShuttleSiteAdmin
        {
            get { return _eShuttleSiteAdmin; }
            set { _eShuttleSiteAdmin = value; }
        }
        /// <summary>
        /// Has eShuttle License Admin Rights
        /// </summary>
        public bool EShuttleLicenseAdmin
        {
            get { return _eShuttleLicenseAdmin; }
            set { _eShuttleLicenseAdmin = value; }
        }

        /// <summary>
        /// Has System Post Designer Right
        /// </summary>
        public bool SystemPostdesigner
        {
            get { return _systemPostdesigner; }
            set { _systemPostdesigner = value; }
        }

        /// <summary>
        /// Has System Post Designer Query Right
        /// </summary>
        public bool SystemPostdesignerQuery
        {
            get { return _systemPostdesignerQuery; }
            set { _systemPostdesignerQuery = value; }
        }
        /// <summary>
        /// Has Access Developer Rights
        /// </summary>
        public bool AccessDeveloper
        {
            get { return _accessdeveloper; }
            set { _accessdeveloper = value; }
        }
        #endregion
    }
}
