using System;
using System.ComponentModel.DataAnnotations;
using System.Web;
using System.Data;
using System.Reflection;
using Talberen.Central.Utilities;
using Talberen.Central.Client.Common;
using Talberen.Central.WebProxy;

namespace Talberen.Central.Components
{
    /// <summary>
    /// When Server is Permium or Enterprise we do not control the Features
    /// So this class has been used to control only the old features
    /// </summary>
    public class Roles
    {
        /// <summary>
        /// All of this class's state is static, so every instance sees the same roles and the same
        /// query-designer limits.
        /// </summary>
        static readonly log4net.ILog objLog = log4net.LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);

        #region RoleDefinition
        /// <summary>
        /// These strings must equal the NAME values the server returns. The string switch in
        /// FillUserRoles compares them exactly, case included.
        /// </summary>
        internal struct RoleDefinition
        {
            public const string Developers = "TRANSACTION Developer";
            public const string ShuttleReviewers = "TRANSACTION Reviewer";
            public const string DataReviewers = "Data Reviewer";
            public const string Runners = "TRANSACTION Runner";
            public const string QueryDevelopers = "QUERY Developer";
            public const string QueryReviewers = "QUERY Reviewer";
            public const string QueryRunners = "QUERY Runner";
            public const string ESHUTTLESiteAdministrators = "CENTRAL Site Administrator";
            public const string ESHUTTLELicenseAdministrators = "CENTRAL License Administrator";
            public const string SystemWebServiceDeveloper = "System Web Service Developer";
            public const string SystemPostDesigner = "System Post Designer";
            public const string SystemPostDesignerQuery = "System Post Designer Query";
            public const string AccessDevelopers = "TRANSACTION Access Developers";
        }

        /// <summary>
        /// This will have the role Ids on the server side
        /// </summary>
        public enum EnuUserRolesOnServer
        {
            /// <summary>
            /// In this case local enum is None = 0 , Server enum shuttle developer = 1.
            /// Note:
            /// Changes to the enum below deserves to check for the database Role Ids values
            /// </summary>
            None = 0,
            /// <summary>
            /// These values are the role ids stored in the database. Do not renumber them; the gaps
            /// are part of the stored set.
            /// </summary>
            Developer = 1,
            ShuttleReviewer = 2,
            Runner = 3,
            DataReviewer = 4,
            QsDeveloper = 7,
            QsReviewer = 8,
            QsRunner = 9,
            QsDDA = 10,
            SystemPostDesigner = 11,
            AccessDevelopers = 13
        }
        #endregion

        private static QsDeveloperMetaData _qsDeveloperMetadata;
        //Just for Locals
        static DataTable _rolesList = null;

        /// <summary>
        /// By default this static property will have all the roles as false, so when functionality is controlled by server this can still be used to eitherway access the functionality basis the role.
        /// </summary>
        static UserRoles _currentUersRoles = new UserRoles();

        public static UserRoles CurrentUersRoles
        {
            set { _currentUersRoles = value; }
            get { return _currentUersRoles; }
        }

        //QS Roles information
        internal static QsDeveloperMetaData QsDeveloperMetadata
        {
            get { return _qsDeveloperMetadata; }
        }

        /// <summary>
        /// Return roles list with logged in user
        /// </summary>
        /// <returns>Role list</returns>
        internal static DataTable RolesList
        {
            // Loaded on the first read and cached until RolesList is set to null. If GetRolesList
            // returns null, this getter throws NullReferenceException. If the "UserRoles" table is
            // missing, the cache stays null and the next read asks the server again.
            get
            {
                if (_rolesList == null)
                {
                    DataSet dstRoles = GetRolesList();
                    _rolesList = dstRoles.Tables["UserRoles"];
                    ///"Table1" is added to dataset in Get Roles methods so first time we need to modify the ds to get role information
                    if (dstRoles.Tables.Contains("ProficiencyLevelSettings"))
                    {//Note: delete the "ProficiencyLevelSettings" from database when add column
                        // The proficiency table is only picked up while the role list is being
                        // loaded.
                        _dtblProfLevel = dstRoles.Tables["ProficiencyLevelSettings"];
                        // So that during the change of roles it will not have values from previous ones
                    }
                }
                return _rolesList;
            }
            set { _rolesList = value; }
        }


        /// <summary>
        /// Ordinarily client will not expose this method now, because client takes the decision based on the role, whether to show or not.
        /// Save will call this, all methods perform the checking themselves.
        /// </summary>
        /// <returns>Csv of roles like "Developers,Users"</returns>
        public string GetRolesListString()
        {
            try
            {
                objLog.Debug("CENTRAL: Getting role list string Started");
                string rolesString = string.Empty;
                DataTable roles = RolesList;
                if (roles.Rows.Count > 0)
                {
                    foreach (DataRow row in roles.Rows)
                    {
                        // Each name is wrapped in its own commas, so a search for ",Name," only
                        // matches whole names. Roles "A" and "B" give ",A,,B,". The name is taken
                        // from the second column by position, not by column name.
                        rolesString += "," + row.ItemArray[1] + ",";
                    }
                }
                objLog.Debug("CENTRAL: Getting role list string Success Return " + rolesString);
                return rolesString;
            }
            catch (Exception ex)
            {
                objLog.Error("CENTRAL: " + ex.Message, ex);
                throw new BubbleUiException(ex.Message, ex);
            }
        }

        /// <summary>
        /// Do not expose this method
        /// This is called from home page when loggedin so that the roles can be populated for the rest of the application.
        /// </summary>
        internal static void FillUserRoles()
        {
            try
            {
                objLog.Debug("CENTRAL: Fill User Roles Started");
                // Clears the previous user's flags first, so a role removed on the server does not
                // stay set.
                ResetUserRoles();
                if (RolesList.Rows.Count > 0)
                {
                    // Designer limits are read only when the user holds the QUERY Developer role.
                    // Otherwise they keep their previous values.
                    DataRow[] RolesArr = RolesList.Select("NAME = 'QUERY Developer'");
                    if (RolesArr.Length > 0)
                    {
                        //If The Proficiency Level Setting are available
                        if (_dtblProfLevel != null && _dtblProfLevel.Rows.Count > 0)
                        {
                            DataRow drpDeveloperSetting = _dtblProfLevel.Rows[0];
                            // These columns are required: a missing one throws and the whole fill
                            // fails. ALLOWMANUALJOINMISMATCHFIELD is optional, and text that does
                            // not parse leaves the flag false.
                            _qsDeveloperMetadata.JoinCreationDeletionAllowed = Convert.ToBoolean(drpDeveloperSetting["ALLOWJOINSCREATIONDELETION"]);
                            _qsDeveloperMetadata.ClusterPoolJoinsAllowed = Convert.ToBoolean(drpDeveloperSetting["ALLOWCLUSTERPOOLJOINS"]);
                            if (drpDeveloperSetting.Table.Columns.Contains("ALLOWMANUALJOINMISMATCHFIELD"))
                            {
                                Boolean.TryParse(drpDeveloperSetting["ALLOWMANUALJOINMISMATCHFIELD"].ToString(), out _qsDeveloperMetadata.AllowManualJoinMismatchField);
                            }
                            _qsDeveloperMetadata.MaxTablesInQB = Convert.ToInt32(drpDeveloperSetting["MAXTABLESINQB"]);
                            _qsDeveloperMetadata.IsDDA = Convert.ToBoolean(drpDeveloperSetting["ISDDA"]);
                            // Both checks rely on the enum order of server versions. These columns
                            // are read only from servers at or above that level.
                            if (License.Instance.ServerVersion >= EnumServerVersion.Enterprise)
                            {
                                _qsDeveloperMetadata.IsSystemPostDesignerQuery = Convert.ToBoolean(drpDeveloperSetting["ISSYSTEMPOSTDESIGNERQUERY"]);
                            }
                            if (License.Instance.ServerVersion >= EnumServerVersion.MultiTenant)
                            {
                                _qsDeveloperMetadata.EnableLeftOuterJoin = Convert.ToBoolean(drpDeveloperSetting["EnableLeftOuterJoin"]);
                            }
                            _qsDeveloperMetadata.EnableQueryCreationOnInfoset = Convert.ToBoolean(drpDeveloperSetting["ENABLEQUERYCREATIONONINFOSET"]);
                        }
                    }
                }
                //Fill the roles basis on the names
                foreach (DataRow dr in RolesList.Rows)
                {
                    // Names not listed in RoleDefinition are ignored. QsDDA is not set from this
                    // list, so it stays false after the reset.
                    switch (dr["NAME"].ToString())
                    {
                        case RoleDefinition.Developers:
                            _currentUersRoles.Developer = true;
                            break;

                        case RoleDefinition.DataReviewers:
                            _currentUersRoles.DataReviewer = true;
                            break;

                        case RoleDefinition.Runners:
                            _currentUersRoles.Runner = true;
                            break;

                        case RoleDefinition.ShuttleReviewers:
                            _currentUersRoles.ShuttleReviewer = true;
                            break;

                        case RoleDefinition.QueryDevelopers:
                            _currentUersRoles.QsDeveloper = true;
                            break;
                        case RoleDefinition.QueryReviewers:
                            _currentUersRoles.QsReviewer = true;
                            break;
                        case RoleDefinition.QueryRunners:
                            _currentUersRoles.QsRunner = true;
                            break;

                        case RoleDefinition.ESHUTTLESiteAdministrators:
                            _currentUersRoles.EShuttleSiteAdmin = true; ;
                            break;
                        case RoleDefinition.ESHUTTLELicenseAdministrators:
                            _currentUersRoles.EShuttleLicenseAdmin = true;
                            break;
                        case RoleDefinition.SystemPostDesigner:
                            _currentUersRoles.SystemPostdesigner = true;
                            break;
                        case RoleDefinition.SystemPostDesignerQuery:
                            _currentUersRoles.SystemPostdesignerQuery = true;
                            break;
                        case RoleDefinition.AccessDevelopers:
                            _currentUersRoles.AccessDeveloper = true;
                            break;
                        default:
                            break;
                    }
                }
                objLog.Debug("CENTRAL: Fill User Roles Success");
            }
            catch (Exception ex)
            {
                objLog.Error("CENTRAL: " + ex.Message, ex);
                throw new BubbleUiException(ex.Message, ex);
            }

        }
        static DataTable _dtblProfLevel = null;
        /// <summary>
        /// An empty or null table keeps the proficiency table held from earlier. It does not clear
        /// it.
        /// </summary>
        internal static void FillUserRoles(DataTable dtblProfLevel)
        {
            objLog.Debug("CENTRAL: Fill User Roles Started");
            if (dtblProfLevel != null && dtblProfLevel.Rows.Count > 0)
            {
                _dtblProfLevel = dtblProfLevel;
            }
            FillUserRoles();
        }

        /// <summary>
        /// Return list of roles from the server
        /// </summary>
        /// <returns>Return role list</returns>
        internal static DataSet GetRolesList()
        {
            // Returns null when the server gives no DataSet or one with no tables. Callers must
            // handle null before touching Tables.
            try
            {
                objLog.Debug("CENTRAL: Getting role list dataset Started");
                UserService objUserService = null;
                DataSet dstRoles = null;
                try
                {
                    // No authentication object is passed. The user is identified only by
                    // Connection.Instance.UserName.
                    IWindowsAuthentication authentication = null;
                    objUserService = new UserService(authentication);
                    dstRoles = objUserService.GetUserRoles(Connection.Instance.UserName);
                }
                catch (Exception ex)
                {
                    objLog.Error("CENTRAL :" + ex.Message, ex);
                    string strError = ex.Message;
                    throw new BubbleUiException(ex.Message, ex);
                }
                finally
                {
                    objUserService = null;
                }
                if (dstRoles == null)
                {
                    objLog.Debug("CENTRAL: Dataset user role null");
                    return null;
                }
                if (dstRoles.Tables.Count > 0)
                {
                    objLog.Debug("CENTRAL: Getting role list dataset : Success");
                    return dstRoles;
                }
                else
                {
                    return null;
                }
            }
            catch (Exception ex)
            {
                objLog.Error("CENTRAL: " + ex.Message, ex);
                throw new BubbleUiException(ex.Message, ex);
            }
        }

        /// <summary>
        /// Check the Role by role name
        /// </summary>
        /// <param name="pobjRoleDefinition"></param>
        /// <returns></returns>
        internal bool CheckRoleExistByName(string pobjRoleDefinition)
        {

            try
            {
                objLog.Debug("CENTRAL: Check Role Exist ByName Started");
                bool boolRoleExists = false;
                if (RolesList.Rows.Count > 0)
                {
                    DataRow[] RolesArr = RolesList.Select("NAME = '" + pobjRoleDefinition + "'");
                    if (RolesArr.Length > 0)
                    {
                        boolRoleExists = true;
                    }
                }
                objLog.Debug("CENTRAL: Check Role Exist ByName Success Return: " + boolRoleExists);
                return boolRoleExists;
            }
            catch (Exception ex)
            {
                objLog.Error("CENTRAL: " + ex.Message, ex);
                throw new BubbleUiException(ex.Message, ex);
            }
        }

        /// <summary>
        /// Reset all the user roles to False
        /// </summary>
        static void ResetUserRoles()
        {
            try
            {
                objLog.Debug("CENTRAL: Reseting UserRoles Started");
                _currentUersRoles.Developer = false;
                _currentUersRoles.Runner = false;
                _currentUersRoles.ShuttleReviewer = false;
                _currentUersRoles.DataReviewer = false;
                _currentUersRoles.QsDeveloper = false;
                _currentUersRoles.QsReviewer = false;
                _currentUersRoles.QsRunner = false;
                _currentUersRoles.QsDDA = false;
                _currentUersRoles.EShuttleLicenseAdmin = false;
                _currentUersRoles.EShuttleSiteAdmin = false;
                _currentUersRoles.SystemPostdesigner = false;
                _currentUersRoles.SystemPostdesignerQuery = false;
                _currentUersRoles = new UserRoles();
                objLog.Debug("CENTRAL: Reseting UserRoles Success ");
            }
            catch (Exception ex)
            {
                objLog.Error("CENTRAL: " + ex.Message, ex);
                throw new BubbleUiException(ex.Message, ex);
            }
        }


    }
}
