/*
 * Decides whether the current user may run a transaction or a query for a given system and client.
 * It reads author, reviewer and other fields from a document's property dictionary and asks
 * UserService.CanExecuteAction for a verdict. The first row of the returned table is copied into a
 * policy return object. Each call derives the user's role on the file as bit flags from the
 * creator and reviewer fields. The current user's name comes from the stored authentication, or
 * from the SharePoint client when the version is SP2010. Failures inside the role helpers are
 * logged and rethrown as BubbleUiException.
 */
using Talberen.Central.Client.Common;
using Talberen.Central.WebProxy;
using AutoMapper;
using System.Collections.Generic;
using System;
using System.Data;
using Talberen.Central.Utilities;
using System.Reflection;
using System.ServiceModel;
using System.Security.Cryptography;
using Talberen.Central.Documents;
using log4net;

namespace Talberen.Central.Client

{
    public class PoliciesAdaptor
        
    {
        #region "Constructors"
        private IWindowsAuthentication mauthentication;
        public PoliciesAdaptor(IAuthentication authentication)
        {
            mauthentication = (IWindowsAuthentication)authentication;
        }

        #endregion
        #region Policies API's

        /// <summary>
        /// Builds a TxPolicyReturn from the first row of the policy table. Any missing or
        /// unparsable value falls back to false or 0.
        /// </summary>
        public TxPolicyReturn CanRunTransaction(string pstrSystemId, string pstrClient, System.Collections.Generic.Dictionary<string, object> documentProps, ISPProxy sppoxy, EnumSPVersion spVersion)
        {

            UserService servicePolicy = new UserService(mauthentication);
            TxPolicyReturn policyReturn = new TxPolicyReturn();
            string tCode = string.Empty, createdBy = string.Empty, reviewer = string.Empty;

            if (documentProps.ContainsKey("TCode") && documentProps["TCode"] != null)
            {
                log.Debug("CENTRAL : meta data contains key for TCode and not empty");
                tCode = documentProps["TCode"].ToString();
            }
            // If a vti_author key exists, CreatedBy is never consulted, even when the vti_author
            // value is null; in that case createdBy stays empty.
            if (documentProps.ContainsKey("vti_author"))
            {
                if (documentProps["vti_author"] != null)
                {
                    createdBy = CommonFunctions.RemoveEscSeqs(documentProps["vti_author"].ToString());
                }
            }
            else if (documentProps.ContainsKey("CreatedBy") && documentProps["CreatedBy"] != null)
            {
                createdBy = CommonFunctions.RemoveEscSeqs(documentProps["CreatedBy"].ToString());
            }

            if (documentProps.ContainsKey("Reviewer") && documentProps["Reviewer"] != null)
            {
                reviewer = documentProps["Reviewer"].ToString();
                if (!string.IsNullOrEmpty(reviewer))
                {
                    log.Debug("CENTRAL : meta data contains key for Reviewer and not empty");
                    // Only the first entry before a ';' is kept. For example, "7;#alpha" becomes
                    // "7" before GetFullUserName resolves it.
                    reviewer = reviewer.Split(new char[] { ';' })[0];
                    reviewer = CommonFunctions.GetFullUserName(reviewer, mauthentication);
                }

            }
            // Passes a bit mask that combines the Creator and Reviewer flags, or None, to the
            // policy check.
            int intCurrentFileUserRoles = GetUserRolesListOnFile(createdBy, reviewer, sppoxy, spVersion);
            // Uses the transaction overload: it passes the tCode, the Web server type, the
            // Transaction query type and the file-role mask.
            DataTable dt = servicePolicy.CanExecuteAction(pstrSystemId, pstrClient, tCode, (int)EnuServerTypeConstants.Web, 0, 0, (int)EnuQueryType.Transaction, intCurrentFileUserRoles);
            dt.TableName = "TxPolicy";
            bool canExecute = false;
            int transactionPerJob = -1;
            bool isEditAll = false;
            // The table must have at least one row; an empty table throws on dt.Rows[0].
            if (!bool.TryParse(dt.Rows[0]["CanExecuteAction"].ToString(), out canExecute))
                canExecute = false;
            // int.TryParse always writes its out value, so an unparsable TransactionPerJob yields
            // 0, not the initial -1.
            int.TryParse(dt.Rows[0]["TransactionPerJob"].ToString(), out transactionPerJob);
            // The IsServerExist column is stored in isEditAll and copied to
            // policyReturn.IsServerExist.
            if (!bool.TryParse(dt.Rows[0]["IsServerExist"].ToString(), out isEditAll))
                isEditAll = false;

            policyReturn.canExecueAction = canExecute;
            policyReturn.Error = dt.Rows[0]["Error"].ToString();
            policyReturn.TransactionPerJob = transactionPerJob;
            policyReturn.IsServerExist = isEditAll;
            policyReturn.SapServerType = dt.Rows[0]["SapServerType"].ToString();

            return policyReturn;

        }
        /// <summary>
        /// Builds a QsPolicyReturn for a query. It uses the query overload of CanExecuteAction,
        /// which takes the system usage level and the tables used.
        /// </summary>
        public QsPolicyReturn CanRunQuery(string pstrSystemId, string pstrClient, System.Collections.Generic.Dictionary<string, object> documentProps, ISPProxy spProxy, EnumSPVersion spVersion)
        {
            UserService servicePolicy = new UserService(mauthentication);
            QsPolicyReturn policyReturn = new QsPolicyReturn();
            string tablesUsed = string.Empty, createdBy = string.Empty, reviewer = string.Empty;
            Talberen.Central.Client.Common.EnuQuerySystemUsageLevel systemUsageLevel = Client.Common.EnuQuerySystemUsageLevel.Normal;

            if (documentProps.ContainsKey("TablesUsed") && documentProps["TablesUsed"] != null && documentProps["TablesUsed"].ToString().Length > 0)
            {
                tablesUsed = documentProps["TablesUsed"].ToString();
            }

            if (documentProps.ContainsKey("SystemUsageLevel") && documentProps["SystemUsageLevel"] != null && documentProps["SystemUsageLevel"].ToString().Length > 0)
            {
                // Enum.Parse accepts a member name or a numeric string. Any other text throws
                // ArgumentException, which is not caught here.
                systemUsageLevel = (Talberen.Central.Client.Common.EnuQuerySystemUsageLevel)Enum.Parse(typeof(Talberen.Central.Client.Common.EnuQuerySystemUsageLevel), documentProps["SystemUsageLevel"].ToString());
            }

            if (documentProps.ContainsKey("vti_author"))
            {
                // Here an empty vti_author is treated like a null one. Either way CreatedBy is
                // still skipped when the vti_author key is present.
                if (documentProps["vti_author"] != null && documentProps["vti_author"].ToString().Length > 0)
                {
                    createdBy = CommonFunctions.RemoveEscSeqs(documentProps["vti_author"].ToString());
                }
            }
            else if (documentProps.ContainsKey("CreatedBy") && documentProps["CreatedBy"] != null)
            {
                createdBy = CommonFunctions.RemoveEscSeqs(documentProps["CreatedBy"].ToString());
            }

            // Unlike the transaction path, the reviewer string is passed through as stored,
            // without splitting on ';' or resolving to a full name.
            string strReviewer = string.Empty;
            if (documentProps.ContainsKey("Reviewer") && documentProps["Reviewer"] != null)
            {
                strReviewer = documentProps["Reviewer"].ToString();
            }

           int intCurrentFileUserRoles = GetUserRolesListOnFile(createdBy, strReviewer, spProxy, spVersion);
           DataTable dt = servicePolicy.CanExecuteAction(pstrSystemId, pstrClient, (int)systemUsageLevel, 0, 0, tablesUsed);

            bool canExecute = false;
            int maxResultRows = -1;
            bool isServerExist = false;
            bool isFMPresent = false;
            // The TryParse results are ignored. A failed parse leaves false or 0, so an unparsable
            // MaxResultRows becomes 0 rather than -1.
            bool.TryParse(dt.Rows[0]["CanExecuteAction"].ToString(), out canExecute);
            int.TryParse(dt.Rows[0]["MaxResultRows"].ToString(), out maxResultRows);
            bool.TryParse(dt.Rows[0]["IsServerExist"].ToString(), out isServerExist);
            bool.TryParse(dt.Rows[0]["IsFMPresent"].ToString(), out isFMPresent);

            policyReturn.canExecueAction = canExecute;
            policyReturn.Error = dt.Rows[0]["Error"].ToString();
            policyReturn.MaxResultRows = maxResultRows;
            policyReturn.IsServerExist = isServerExist;
            policyReturn.IsFMPesent = isFMPresent;
            policyReturn.SapServerType = dt.Rows[0]["SapServerType"].ToString();

            return policyReturn;

        }
        #endregion

        #region Helpers

        /// <summary>
        /// Returns a bit mask of EnuUserRolesOnFile values. Creator is set when pstrCreatedBy
        /// equals the current user name, ignoring case. Reviewer is ORed in when the current user
        /// appears as a whole comma-delimited entry in the reviewer text. A null pstrReviewer also
        /// throws, and every exception is rethrown as BubbleUiException.
        /// </summary>
        protected int GetUserRolesListOnFile(string pstrCreatedBy, string pstrReviewer, ISPProxy spPoxy, EnumSPVersion spVersion)
        {
            try
            {
                log.Debug("CENTRAL: Get User roles of current file Started. parameters pstrCreatedBy: " + pstrCreatedBy + ", pstrReviewer: " + pstrReviewer);
                int currentFileUserRoles = Convert.ToInt32(Document.EnuUserRolesOnFile.None);
                string currentUser = ((IAuthentication)mauthentication).UserName;
                // On SP2010 the creator and reviewer checks use the name reported by the
                // SharePoint client.
                if (spVersion == EnumSPVersion.SP2010)
                {
                    currentUser = ((SPClient)spPoxy).GetCurrentUserName();
                }

                // The creator must be the current user's whole name, ignoring case. A null
                // pstrCreatedBy throws.
                if (pstrCreatedBy.Equals(currentUser, StringComparison.OrdinalIgnoreCase))
                {
                    log.Debug("CENTRAL: current User creator of file.");
                    currentFileUserRoles = Convert.ToInt32(Document.EnuUserRolesOnFile.Creator);
                }

                string strReviewer = pstrReviewer;
                if (strReviewer.Length > 0)
                {
                    // Keeps the text after the first '#' and wraps it in commas so that only whole
                    // names match. For example, "12;#alpha,beta" becomes ",alpha,beta,", which
                    // matches ",beta," but not ",bet,". With no '#', IndexOf gives -1 and the
                    // whole string is kept.
                    strReviewer = "," + strReviewer.Substring(strReviewer.IndexOf("#") + 1) + ",";
                    strReviewer = RemoveEscSeqs(strReviewer);
                }

                // An empty reviewer stays empty, so this search cannot succeed and the Reviewer
                // flag is not set.
                if (strReviewer.IndexOf("," + currentUser + ",", StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    currentFileUserRoles = currentFileUserRoles | Convert.ToInt32(Document.EnuUserRolesOnFile.Reviewer);
                }
                log.Debug("CENTRAL: Get User roles of current file Success.");
                return currentFileUserRoles;
            }
            catch (Exception ex)
            {
                log.Error("CENTRAL: " + ex.Message, ex);
                throw new BubbleUiException(ex.Message, ex);

            }
        }

        /// <summary>
        /// Replaces each of the seven control characters with a backslash followed by its letter;
        /// for example, a tab becomes the two characters '\' and 't'. None of the replacements
        /// produces a control character, so the order of the steps does not affect the result. A
        /// null input throws, and the exception is rethrown as BubbleUiException.
        /// </summary>
        private string RemoveEscSeqs(string pstrValue)
        {
            try
            {
                log.Debug("CENTRAL: Remove escape sequences from string Started. Parameter pstrValue: " + pstrValue);
                pstrValue = pstrValue.Replace("\a", @"\a");
                pstrValue = pstrValue.Replace("\b", @"\b");
                pstrValue = pstrValue.Replace("\f", @"\f");
                pstrValue = pstrValue.Replace("\n", @"\n");
                pstrValue = pstrValue.Replace("\r", @"\r");
                pstrValue = pstrValue.Replace("\t", @"\t");
                pstrValue = pstrValue.Replace("\v", @"\v");
                log.Debug("CENTRAL: Remove escape sequences from string: Success");
                return pstrValue;
            }
            catch (Exception ex)
            {
                log.Error("CENTRAL: " + ex.Message, ex);
                throw new BubbleUiException(ex.Message, ex);
            }

        }
        #endregion

        private static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
    }
}
