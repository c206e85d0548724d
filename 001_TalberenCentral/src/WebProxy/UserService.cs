/*
 * Queries role and policy web services for a user on a site. Most public methods build a WSRoles
 * or WSPolicy proxy, address it by combining the site URL captured in the constructor with a WSUrl
 * path, call one service operation and dispose the proxy before returning. The user name for
 * policy calls and most credentials come from the authentication object; the user-id and role
 * lookups take credentials from the shared Connection instance instead. Exceptions inside each
 * method's try block are logged and rethrown as BubbleUiException with the original exception
 * inside.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.ComponentModel;
using System.Data;
using System.Net;
using System.Web;
using System.Web.Services;
using System.Collections;
using List = Talberen.Central.Client.WSRoles;
using LOG = Talberen.Central.Client.WSLogging;
using Reflection = System.Reflection;
using Talberen.Central.Client.WSRoles;
using Talberen.Central.Components;
using Talberen.Central.Utilities;
using Talberen.Central.Client.Common;

namespace Talberen.Central.WebProxy
{
    /// <summary>
    /// Implements no interface and keeps no service proxies between calls; its only state is the
    /// authentication object and a site URL snapshot.
    /// </summary>
    public class UserService
    {
        #region Private Variables 
        /// <summary>
        /// Snapshot of ApplicationUrl taken at construction. It is used both as the proxy base and
        /// as the site argument to every service call, so calls follow a site switch only through a
        /// new UserService.
        /// </summary>
        private string _siteUrl;
        private static readonly log4net.ILog objLog = log4net.LogManager.GetLogger(Reflection.MethodBase.GetCurrentMethod().DeclaringType);
        IWindowsAuthentication mAthentication = null;
        #endregion

        #region Constructor
        /// <summary>
        /// Constructor
        /// </summary>
        public UserService(IWindowsAuthentication winAuth)
        {
            mAthentication = winAuth;
            objLog.Debug("CENTRAL: Constructor Started");
            // These steps run outside any try block, so a null authentication object throws
            // NullReferenceException unwrapped.
            _siteUrl = mAthentication.ApplicationUrl.ToString();  //current site URL base
            objLog.Debug("CENTRAL: Constructor Success");
        }
        #endregion


        #region Method

        /// <summary>
        /// GetUserIDByUserName
        /// </summary>
        /// <param name="pstrUserName"></param>
        /// <returns>UserID</returns>
        public int GetUserIDByUserName(string pstrUserName)
        {
            try
            {
                objLog.Debug("CENTRAL:  Get User Id by Username Started. parameter pstrUserName: " + pstrUserName);
                // The service result always replaces this initial value when the call returns, so
                // any -1 the caller sees comes from the service.
                int intUID = -1;
                using (Client.WSRoles.WSRoles RoleSvc = new Client.WSRoles.WSRoles())
                {
                    // Credentials come from the shared Connection singleton rather than from the
                    // authentication object held here, so this lookup authenticates with whatever
                    // that connection carries.
                    RoleSvc.Credentials = Components.Connection.Instance.Credentials;
                    // RolesService rebuilds its path on every read, so the LCID is the one of the
                    // calling thread at this call.
                    RoleSvc.Url = CommonFunctions.CombineUrl(this._siteUrl, WSUrl.RolesService);   //user might have selected another site to connect, so get the recent value to base url
                    intUID = RoleSvc.GetUserIdByUserName(pstrUserName, this._siteUrl);
                }
                objLog.Debug("CENTRAL:  Get User Id by Username Success. Return intUID: " + intUID);
                return intUID;
            }
            catch (Exception ex)
            {
                // The message is copied and the original kept as inner exception, so callers can
                // catch BubbleUiException alone and still reach the cause.
                objLog.Error("CENTRAL :" + ex.Message, ex);
                throw new Talberen.Central.Utilities.BubbleUiException(ex.Message, ex);
            }
        }

        /// <summary>
        /// CheckRoleByRoleId
        /// </summary>
        /// <param name="pintRole"></param>
        /// <returns>Role list</returns>
        public ArrayList CheckRoleByRoleId(int pintRole)
        {
            try
            {
                objLog.Debug("CENTRAL: Check if a particular role is assigned to user Started. parameter pintRole: " + pintRole);
                ArrayList arrRole = new ArrayList();
                string strRoleName = string.Empty;
                bool blnRoleExists = true;

                arrRole.Add(blnRoleExists);
                arrRole.Add(strRoleName);
                objLog.Debug("CENTRAL: Check if a particular role is assigned to user Success");
                return arrRole;
            }
            catch (Exception ex)
            {
                objLog.Error("CENTRAL :" + ex.Message, ex);
                throw new Talberen.Central.Utilities.BubbleUiException(ex.Message, ex);
            }
        }



        /// <summary>
        /// Overload for the file-action policy check, told apart from the query overload by its SAP
        /// object name and its review, script and file-type values; the authenticated user name and
        /// captured site URL are prepended to the service arguments.
        /// </summary>
        public DataTable CanExecuteAction(string pstrSystemId, string pstrClient, string pstrSapObjectName, int pintFileStatus, int pintDataReviewProcess, int pintScriptStatus, int pintFileType, int pintUserRoleOnFile)
        {
            try
            {
                objLog.Debug("CENTRAL: Can Execute Action Started. parameter pstrSystemId: " + pstrSystemId
                    + ", pstrClient: " + pstrClient
                    + ", pstrSapObjectName: " + pstrSapObjectName
                    + ", pintFileStatus: " + pintFileStatus
                    + ", pintDataReviewProcess: " + pintDataReviewProcess
                    + ", pintFileType: " + pintFileType
                    + ", pintUserRoleOnFile: " + pintUserRoleOnFile);

                DataSet retDataSet = null;

                retDataSet = new DataSet();
                Client.WSPolicy.WSPolicy _WSPolicyPolicySvc = new Client.WSPolicy.WSPolicy();

                try
                {
                    _WSPolicyPolicySvc.Credentials = this.mAthentication.ClientCredentials;
                    _WSPolicyPolicySvc.Url = CommonFunctions.CombineUrl(this._siteUrl, WSUrl.PolicyService);   //user might have selected another site to connect, so get the recent value to base url
                    retDataSet = _WSPolicyPolicySvc.CanExecuteAction1(this._siteUrl, this.mAthentication.UserName, pstrSystemId, pstrClient, pstrSapObjectName, pintFileStatus, pintDataReviewProcess, pintScriptStatus, pintFileType, pintUserRoleOnFile);
                }
                finally
                {
                    // Does what a using block would: the proxy is disposed even when the service
                    // call throws, before the outer catch logs the failure.
                    if (_WSPolicyPolicySvc != null)
                        ((IDisposable)_WSPolicyPolicySvc).Dispose();
                }
                objLog.Debug("CENTRAL: Can Execute Action Success.");
                // Only the first table is returned; a null DataSet, or one without tables, throws
                // inside the outer try and is wrapped.
                return retDataSet.Tables[0];
            }
            catch (Exception ex)
            {
                objLog.Error("CENTRAL :" + ex.Message, ex);
                throw new Talberen.Central.Utilities.BubbleUiException(ex.Message, ex);
            }
        }

        /// <summary>
        /// CanExecuteAction -- querySHUTTLE
        /// </summary>
        /// <param name="pstrSystemId"></param>
        /// <param name="pstrClient"></param>
        /// <param name="pintFileStatus"></param>
        /// <param name="pintUserRoleOnFile"></param>
        /// <returns></returns>
        /// <remarks></remarks>
        public DataTable CanExecuteAction(string pstrSystemId, string pstrClient, int pintQuerySystemUsageLevel, int pintFileStatus, int pintUserRoleOnFile, string pstrTablesUsed)
        {
            try
            {
                // The querySHUTTLE variant sends a usage level and the tables used instead of the
                // SAP object and review, script and type values, and calls CanExecuteAction_Qs.
                objLog.Debug("CENTRAL: Which action can execute in querySHUTTLE Started. parameter pstrSystemId: " + pstrSystemId
                    + ", pstrClient: " + pstrClient               
                    + ", pintQuerySystemUsageLevel: " + pintQuerySystemUsageLevel  
                    + ", pintFileStatus: " + pintFileStatus             
                    + ", pintUserRoleOnFile: " + pintUserRoleOnFile); 

                DataSet retDataSet = null;
                retDataSet = new DataSet();
                Client.WSPolicy.WSPolicy _WSPolicyPolicySvc = new Client.WSPolicy.WSPolicy();

                try
                {
                    _WSPolicyPolicySvc.Credentials = this.mAthentication.ClientCredentials;
                    _WSPolicyPolicySvc.Url = CommonFunctions.CombineUrl(this._siteUrl, WSUrl.PolicyService);   //user might have selected another site to connect, so get the recent value to base url
                    retDataSet = _WSPolicyPolicySvc.CanExecuteAction_Qs(this._siteUrl, this.mAthentication.UserName, pstrSystemId, pstrClient, pintQuerySystemUsageLevel, pintFileStatus, pintUserRoleOnFile, pstrTablesUsed);
                }
                finally
                {
                    if (_WSPolicyPolicySvc != null)
                        ((IDisposable)_WSPolicyPolicySvc).Dispose();
                }
                objLog.Debug("CENTRAL: Which action can execute in querySHUTTLE Success.");
                // As in the other overload, a null or table-less result throws and is wrapped
                // rather than returning null.
                return retDataSet.Tables[0];
            }
            catch (Exception ex)
            {
                objLog.Error("CENTRAL :" + ex.Message, ex);
                throw new Talberen.Central.Utilities.BubbleUiException(ex.Message, ex);
            }
        }

        /// <summary>
        /// GetUserDetailBySite()
        /// </summary>
        /// <returns>User details</returns>
        public DataSet GetUserDetailBySite(int productId)
        {
            try
            {
                objLog.Debug("CENTRAL:Get details of user (Policies and Roles) Started");
                DataSet retDataSet = null;
                // The using block disposes the proxy even when the call throws, before the catch
                // logs it.
                using (Client.WSPolicy.WSPolicy _PolicyService = new Client.WSPolicy.WSPolicy())
                {
                    _PolicyService.Credentials = this.mAthentication.ClientCredentials;
                    _PolicyService.Url = CommonFunctions.CombineUrl(this._siteUrl, WSUrl.PolicyService);   //user might have selected another site to connect, so get the recent value to base url
                    // productId is supplied by the caller here, whereas GetUserRoles takes its
                    // product group from the License singleton.
                    retDataSet = _PolicyService.GetUserDetailBySiteByProductType(this._siteUrl, this.mAthentication.UserName, productId);
                }
                objLog.Debug("CENTRAL:Get details of user (Policies and Roles) Success");
                return retDataSet;
            }
            catch (Exception ex)
            {
                objLog.Error("CENTRAL :" + ex.Message, ex);
                throw new Talberen.Central.Utilities.BubbleUiException(ex.Message, ex);
            }
        }

        /// <summary>
        /// GetCurrentSiteUserRole
        /// </summary>
        /// <returns>User Roles</returns>
        public DataSet GetUserRoles(string pstrUserName)
        {
            try
            {
                objLog.Debug("CENTRAL: Get User Roles Started. parameter pstrUserName: " + pstrUserName);
                DataSet retDataSet = null;
                using (Client.WSRoles.WSRoles RoleSvc = new Client.WSRoles.WSRoles())
                {
                    RoleSvc.Credentials = Components.Connection.Instance.Credentials;
                    RoleSvc.Url = CommonFunctions.CombineUrl(this._siteUrl, WSUrl.RolesService);   //user might have selected another site to connect, so get the recent value to base url
                    // The product group is read from the License singleton at call time, and the
                    // user is the pstrUserName argument rather than the authenticated user name.
                    retDataSet = RoleSvc.GetRoleByProductType(this._siteUrl, pstrUserName, Components.License.Instance.ProductGroupID);
                }
                objLog.Debug("CENTRAL: Get User Roles Success.");
                return retDataSet;
            }
            catch (Exception ex)
            {
                objLog.Error("CENTRAL :" + ex.Message, ex);
                throw new Talberen.Central.Utilities.BubbleUiException(ex.Message, ex);
            }
        }

        /// <summary>
        /// GetUserName
        /// </summary>
        /// <param name="pintUserID"></param>
        /// <returns>UserName</returns>
        public string GetUserNameByUserID(int pintUserID)
        {
            try
            {
                objLog.Debug("CENTRAL: Get User Name By UserID Started. parameter pintUserID: " + pintUserID);
                string strUsername = string.Empty;
                using (Client.WSRoles.WSRoles RoleSvc = new Client.WSRoles.WSRoles())
                {
                    // Unlike GetUserIDByUserName, this reverse lookup uses the authentication
                    // object's credentials, not the Connection singleton's.
                    RoleSvc.Credentials = this.mAthentication.ClientCredentials;
                    RoleSvc.Url = CommonFunctions.CombineUrl(this._siteUrl, WSUrl.RolesService);   //user might have selected another site to connect, so get the recent value to base url
                    strUsername = RoleSvc.GetUserNameByID(pintUserID, this._siteUrl);
                }
                objLog.Debug("CENTRAL: Get User Name By UserID Success. Return strUserName: " + strUsername);
                return strUsername;
            }
            catch (Exception ex)
            {
                objLog.Error("CENTRAL :" + ex.Message, ex);
                throw new Talberen.Central.Utilities.BubbleUiException(ex.Message, ex);
            }

        }

        /// <summary>
        /// GetUsersOfRoleHavingCredential
        /// </summary>
        /// <param name="pstrServerId"></param>
        /// <param name="pstrClientId"></param>
        /// <param name="pstrRoleDefinitionName"></param>
        /// <returns>DataTable, that contains users -  if any</returns>
        public DataTable GetUsersOfRoleHavingCredential(string pstrServerId, string pstrClientId, string pstrRoleDefinitionName)
        {
            try
            {
                objLog.Debug("CENTRAL: Get Users Of specific Role Having Credential Started. parameter pstrServerId: " + pstrServerId
                    + ", pstrClientId: " + pstrClientId
                    + ", pstrRoleDefinitionName: " + pstrRoleDefinitionName);

                DataSet retDataSet = null;
                Client.WSRoles.WSRoles RoleSvc = new Client.WSRoles.WSRoles();

                try
                {
                    RoleSvc.Credentials = this.mAthentication.ClientCredentials;
                    RoleSvc.Url = CommonFunctions.CombineUrl(this._siteUrl, WSUrl.RolesService);   //user might have selected another site to connect, so get the recent value to base url
                    // Server id, client id and role definition name are passed through unchanged
                    // together with the captured site URL.
                    retDataSet = RoleSvc.GetUserHavingCredentialWithSpecificRole(this._siteUrl, pstrServerId, pstrClientId, pstrRoleDefinitionName);
                }
                finally
                {
                    if (RoleSvc != null)
                        ((IDisposable)RoleSvc).Dispose();
                }

                objLog.Debug("CENTRAL: Get User Name By UserID Success.");
                // Unlike the CanExecuteAction overloads, a null DataSet is passed back as a null
                // table instead of failing; a DataSet without tables still throws and is wrapped.
                if (retDataSet == null)
                    return null;
                else
                    return retDataSet.Tables[0];
            }
            catch (Exception ex)
            {
                objLog.Error("CENTRAL :" + ex.Message, ex);
                throw new Talberen.Central.Utilities.BubbleUiException(ex.Message, ex);
            }

        }
        #endregion
    }
}
