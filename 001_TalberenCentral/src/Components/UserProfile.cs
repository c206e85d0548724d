/*
 * Builds a user profile report as an XmlDocument from a DataSet fetched through UserService.
 * ViewUserProfile normalises the product id, fetches the data and passes it to
 * CreateXmlFromUserProfile. That method joins text fragments from GetHeader, GetRoles, GetPolicies
 * and GetFooter inside an eShuttle root element, then parses the whole string in one step. The
 * content of the roles and policies fragments depends on the product id and on the logged-in
 * user's server version, and weekly access times go through GetTimeString. Failures are logged
 * through the shared logger and rethrown, most of them wrapped in BubbleUiException.
 */
using System;
using System.IO;
using System.Xml;
using Talberen.Central.WebProxy;
using Talberen.Central.Client.Common;
using Talberen.Central.Client;
using System.Diagnostics;
using System.Text;
using Talberen.Central.Components;
using Talberen.Central.Utilities;
using System.Xml.Serialization;
using System.Xml.Linq;

using System.Reflection;
using System.Collections.Generic;
using System.Data;
using log4net;

namespace Talberen.Central.Components
{
	/// <summary>
	/// User profile functions
	/// </summary>
	public class UserProfile
	{
		/// <summary>
		/// Appended after most fragments, and AppendLine adds its own line break too, so some lines
		/// end with two breaks; these fall between elements and only add whitespace to the parsed
		/// text.
		/// </summary>
		private const string McstrNewLine = "\r\n";
		/// <summary>
		/// One logger serves all instances; in a static initializer
		/// GetCurrentMethod().DeclaringType resolves to UserProfile, so entries carry this class
		/// name.
		/// </summary>
		private static readonly ILog objLog = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
		/// <summary>
		/// Supplied by the constructor and read later: ViewUserProfile passes it to UserService,
		/// and GetHeader takes UserName and ApplicationUrl from it.
		/// </summary>
		private IWindowsAuthentication mAuthentication;

		public UserProfile(IWindowsAuthentication authentication)
		{
			mAuthentication = authentication;
		}
		/// <summary>
		/// To show user profile
		/// </summary>
		/// <param name="productId"></param>
		/// <param name="curentuser"></param>
		/// <returns>xmlDocument</returns>
		public XmlDocument ViewUserProfile(int productId, ILoggedInUser curentuser)
		{
			objLog.Debug("CENTRAL: View User Profile Started");
			UserService objWebService = null;
			XmlDocument xmlProfileDoc = null;
			try
			{
                // RunSHUTTLE is treated as TransactionSHUTTLE and XSHUTTLE as QuerySHUTTLE, so the
                // service call and GetPolicies only see the two ids they branch on; any other id
                // passes through unchanged and gets only the common policy columns.
                if (productId == ProductID.RunSHUTTLE)
                    productId = ProductID.TransactionSHUTTLE;
                else if (productId == ProductID.XSHUTTLE)
                    productId = ProductID.QuerySHUTTLE;
				objWebService = new UserService(mAuthentication);
				// The DataSet is read by table name further on: "Roles" in GetRoles,
				// "PolicyHeaders" and "PolicyAllowedAccess" in GetPolicies.
				DataSet dsetUserProfile = objWebService.GetUserDetailBySite(productId);
				xmlProfileDoc = CreateXmlFromUserProfile(dsetUserProfile, curentuser, productId);
			}
			catch (Exception ex)
			{
                objLog.Error("CENTRAL :" + ex.Message, ex);
                // Rethrows the caught exception itself rather than wrapping it, so callers see
                // whatever the helpers threw, usually a BubbleUiException.
                throw ex;
			}
			objLog.Debug("CENTRAL: View User Profile : Success");
			return xmlProfileDoc;
		}

		/// <summary>
		/// Opens the given xml file with the associated program.
		/// </summary>
		/// <param name="pstrXmlFile">Path of xmlfile</param>
		private void ShowXMLInBrowser(string pstrXmlFile)
		{
			try
			{
				objLog.Debug("CENTRAL: Show XML InBrowser Started");
				// With UseShellExecute and the "open" verb, the shell starts the program
				// registered for the file's extension instead of running the path directly; any
				// failure is wrapped in BubbleUiException.
				ProcessStartInfo info = new ProcessStartInfo(pstrXmlFile);
				info.UseShellExecute = true;
				info.Verb = "open";
				Process.Start(info);
				objLog.Debug("CENTRAL: Show XML InBrowser : Success");
			}
			catch (Exception ex)
			{
				objLog.Error("CENTRAL: " + ex.Message, ex);
				throw new BubbleUiException(ex.Message, ex);
			}
		}

		#region Fill Methods
		/// <summary>
		/// Create xml from user profile
		/// </summary>
		/// <param name="pdsetUserProfile">Dataset</param>
		/// <param name="currentUser">current user</param>
		/// <param name="productId">productID</param>
		/// <returns>XmlDocument</returns>
		private XmlDocument CreateXmlFromUserProfile(DataSet pdsetUserProfile,
			ILoggedInUser currentUser, int productId)
		{
			objLog.Debug("CENTRAL: Creating Xml From UserProfile : Started");
			XmlDocument xmlDocument = new XmlDocument();
			StringBuilder objStrBldrRow = new StringBuilder();

			try
			{

				// The declaration is the first text in the string, which the XML parser requires;
				// the line breaks after it are allowed.
				objStrBldrRow.AppendLine("<?xml version='1.0' encoding='utf-8'?>" + McstrNewLine);
				objStrBldrRow.AppendLine("<eShuttle>" + McstrNewLine);

				objStrBldrRow.AppendLine(GetHeader().ToString());
                // With a null DataSet the result holds only the header inside the root element;
                // roles, policies and footer are all left out.
                if (pdsetUserProfile != null)
                {
                    objStrBldrRow.AppendLine(GetRoles(pdsetUserProfile, currentUser).ToString() + McstrNewLine);
                    objStrBldrRow.AppendLine(GetPolicies(pdsetUserProfile, currentUser, productId).ToString() + McstrNewLine);
                    objStrBldrRow.AppendLine(GetFooter().ToString());
                }
				objStrBldrRow.AppendLine("</eShuttle>" + McstrNewLine);


				// A parse failure is caught below, logged and passed on to the caller as an
				// exception.
				xmlDocument.LoadXml(objStrBldrRow.ToString());
				return xmlDocument;
			}
			catch (Exception ex)
			{
                objLog.Error("CENTRAL :" + ex.Message, ex);
				// Parse errors and failures from the fragment builders both end here, so the
				// caller always receives a BubbleUiException from this method.
				throw new BubbleUiException(ex.Message, ex);
			}
			// This success message is never reached, because the try block either returns or
			// throws before it.
			objLog.Debug("CENTRAL: Creating Xml From UserProfile : Success");

			return xmlDocument;
		}
		/// <summary>
		/// Get Policies xml
		/// </summary>
		/// <param name="pdsetUserProfile"></param>
		/// <param name="currentUser"></param>
		/// <param name="productId"></param>
		/// <returns></returns>
		private StringBuilder GetPolicies(DataSet pdsetUserProfile, ILoggedInUser currentUser, int productId)
		{
			try
			{
				objLog.Debug("CENTRAL: Getting Policies : Started");
				//Add policy data into document
				DataTable dtblPolicyHeader = pdsetUserProfile.Tables["PolicyHeaders"];
				DataTable dtblPolicyAccess = pdsetUserProfile.Tables["PolicyAllowedAccess"];

				StringBuilder objstrPolicies = new StringBuilder();
				// Column titles come from resources, and which titles appear depends on the same
				// product id branches that choose the per-policy elements below, so the two stay
				// in step.
				objstrPolicies.Append("<PoliciesHeaderData>" + McstrNewLine);
				objstrPolicies.Append("<Title>" + eShuttleResources.IDS_PoliciesAsssigned + "</Title>" + McstrNewLine);
				objstrPolicies.Append("<PolicyName>" + eShuttleResources.IDS_PolicyName + "</PolicyName>" + McstrNewLine);
				objstrPolicies.Append("<Description>" + eShuttleResources.IDS_Description + "</Description>" + McstrNewLine);
				objstrPolicies.Append("<SAPServer>" + eShuttleResources.IDS_SAPServers + "</SAPServer>" + McstrNewLine);
                if (productId == ProductID.TransactionSHUTTLE)
                {
					objstrPolicies.Append("<AllowedSAPObjects>" + eShuttleResources.IDS_AllowedSAPObjects + "</AllowedSAPObjects>" + McstrNewLine);
					objstrPolicies.Append("<DisallowedSAPObjects>" + eShuttleResources.IDS_DisallowedSAPObjects + "</DisallowedSAPObjects>" + McstrNewLine);
                    objstrPolicies.Append("<ExecutionsPerJob>" + eShuttleResources.IDS_ExecutionsPerJob + "</ExecutionsPerJob>" + McstrNewLine);
                }
                else if (productId == ProductID.QuerySHUTTLE)
                {
					objstrPolicies.Append("<AllowedSystemUsageLevels>" + eShuttleResources.IDS_AllowedSystemUsageLevels + "</AllowedSystemUsageLevels>" + McstrNewLine);
					objstrPolicies.Append("<MaxRecordsExtractedPerRun>" + eShuttleResources.IDS_MaxRecordsExtractedPerRun + "</MaxRecordsExtractedPerRun>" + McstrNewLine);
					objstrPolicies.Append("<AllowedSAPTables>" + eShuttleResources.IDS_AllowedSAPTables + "</AllowedSAPTables>" + McstrNewLine);
					objstrPolicies.Append("<DisAllowedSAPTables>" + eShuttleResources.IDS_DisAllowedSAPTables + "</DisAllowedSAPTables>" + McstrNewLine);
                }
				objstrPolicies.Append("<TimeZone>" + eShuttleResources.IDS_TimeZone + "</TimeZone>" + McstrNewLine);
				objstrPolicies.Append("</PoliciesHeaderData>" + McstrNewLine);
				objstrPolicies.Append("<policies>" + McstrNewLine);
				// Declared outside the loop but assigned only in the TransactionSHUTTLE branch for
				// each row before it is used.
				string strTransactionPerJob = string.Empty;
				foreach (DataRow rowPolicy in dtblPolicyHeader.Rows)
				{
					objstrPolicies.Append("\t<policy>" + McstrNewLine);
					// Name, description, server and the other free-text values are wrapped in
					// CDATA, so characters such as < and & in them do not break the parse.
					objstrPolicies.Append("\t\t<Name>" + "  <![CDATA[" + rowPolicy["Name"].ToString() + "]]></Name> " + McstrNewLine);
					objstrPolicies.Append("\t\t<Description>" + "  <![CDATA[" + rowPolicy["Description"].ToString() + "]]></Description> " + McstrNewLine);
					objstrPolicies.Append("\t\t<SAPServer> " + " <![CDATA[" + rowPolicy["SAPServer"].ToString() + "]]></SAPServer>" + McstrNewLine);
                    if (productId == ProductID.TransactionSHUTTLE)
                    {
                        objLog.Debug("CENTRAL: ProductGroupID TxShuttle");
						strTransactionPerJob = rowPolicy["TransactionPerJob"].ToString();
                        // A stored limit of 0 is shown as "*"; an empty or non-numeric value makes
                        // Convert.ToInt32 throw.
                        if (Convert.ToInt32(strTransactionPerJob) == 0)
                        {
                            strTransactionPerJob = "*";
                        }
						objstrPolicies.Append("\t\t<AllowSapObj> " + " <![CDATA[" + rowPolicy["ALLOWTRANSACTION"].ToString() + "]]></AllowSapObj>" + McstrNewLine);
						objstrPolicies.Append("\t\t<DisAllowSapObj> " + " <![CDATA[" + rowPolicy["DISALLOWTRANSACTION"].ToString() + "]]></DisAllowSapObj> " + McstrNewLine);
						objstrPolicies.Append("\t\t<ExecutionsPerJob> " + " <![CDATA[" + strTransactionPerJob + "]]></ExecutionsPerJob> " + McstrNewLine);
                    }
                    else if (productId == ProductID.QuerySHUTTLE)
                    {
                        // Bit mask of usage levels: 1 for Trial, 2 for Test, 4 for Production. For
                        // example, 5 produces the Trial text, a comma, then the Production text.
                        int iSystemUsageLevels = Convert.ToInt32(rowPolicy["ALLOWEDSYSTEMUSAGELEVELS"]);
                        string allowedLevel = string.Empty;
                        string AllowedSAPTables = string.Empty;
                        string DisAllowedSAPTables = string.Empty;
                        // The record limit and the table lists are read only when the server
                        // version is SV30 or later; on older servers they stay empty and their
                        // elements are not written (see the matching check further down).
                        if ((int)currentUser.ServerVersion >= (int)EnumServerVersion.SV30)
                        {
                            allowedLevel = rowPolicy["RECORDSPERRUN"].ToString();
                            // As with executions per job, a limit of 0 is shown as "*".
                            if (Convert.ToInt32(allowedLevel) == 0)
                            {
                                allowedLevel = "*";
                            }
							AllowedSAPTables = rowPolicy["ALLOWTABLE"].ToString();
							DisAllowedSAPTables = rowPolicy["DISALLOWTABLE"].ToString();
                        }
                        string allowUsageLevels = string.Empty;
                        if ((iSystemUsageLevels & 1) > 0)
                        {
                            allowUsageLevels += Talberen.Central.Utilities.CommonFunctions.GetSystemUsageLevelStructFromEnum(EnuQuerySystemUsageLevel.Trial) + ",";
                        }
                        if ((iSystemUsageLevels & 2) > 0)
                        {
                            allowUsageLevels += Talberen.Central.Utilities.CommonFunctions.GetSystemUsageLevelStructFromEnum(EnuQuerySystemUsageLevel.Test) + ",";
                        }
                        if ((iSystemUsageLevels & 4) > 0)
                        {
                            allowUsageLevels += Talberen.Central.Utilities.CommonFunctions.GetSystemUsageLevelStructFromEnum(EnuQuerySystemUsageLevel.Production);
                        }
                        // Removes the trailing comma left when Test or Trial is the last level
                        // set. For example, mask 3 gives "Trial-text,Test-text," and becomes
                        // "Trial-text,Test-text"; mask 0 stays empty.
                        allowUsageLevels = allowUsageLevels.EndsWith(",", StringComparison.InvariantCultureIgnoreCase) ? allowUsageLevels.Remove(allowUsageLevels.LastIndexOf(",")) : allowUsageLevels;
						objstrPolicies.Append("\t\t<AllowedSystemUsageLevels> " + " <![CDATA[" + allowUsageLevels + "]]></AllowedSystemUsageLevels>" + McstrNewLine);
                        if ((int)currentUser.ServerVersion >= (int)EnumServerVersion.SV30)
                        {
							objstrPolicies.Append("\t\t<MaxRecordsExtractedPerRun> " + " <![CDATA[" + allowedLevel + "]]></MaxRecordsExtractedPerRun>" + McstrNewLine);
							objstrPolicies.Append("\t\t<AllowedSAPTables> " + " <![CDATA[" + AllowedSAPTables + "]]></AllowedSAPTables>" + McstrNewLine);
							objstrPolicies.Append("\t\t<DisAllowedSAPTables> " + " <![CDATA[" + DisAllowedSAPTables + "]]></DisAllowedSAPTables>" + McstrNewLine);
                        }
                    }
					objstrPolicies.Append("\t\t<TimeZoneInformation> " + " <![CDATA[" + rowPolicy["TimeZoneInformation"].ToString() + "]]></TimeZoneInformation> " + McstrNewLine);

					// The filter is built by concatenating the policy id into the expression, so
					// each access row of this policy yields one AccessType element followed by its
					// details, all inside the current policy element.
					DataRow[] drFiltered = dtblPolicyAccess.Select("PolicyId=" +
						rowPolicy["PolicyId"].ToString());

					string strTime = string.Empty;
					foreach (DataRow row in drFiltered)
					{
						// Compared against EnuQueryPolicyAccessType; a value that matches none of
						// the three branches writes only the AccessType element.
						int iAccessType = Convert.ToInt32(row["AccessType"].ToString());
						objLog.Debug("CENTRAL: AccessType : " + iAccessType);
						//Associate header information
						objstrPolicies.Append("\t\t<AccessType>" + iAccessType.ToString() + "</AccessType>" + McstrNewLine);
						if (iAccessType == (int)EnuQueryPolicyAccessType.Standard)
						{
							// Header elements are written once per access row, so a policy with
							// several weekly rows repeats the weekly headers each time.
							objstrPolicies.Append("<StandardAccessHeader>" + eShuttleResources.IDS_StandardAccess + "</StandardAccessHeader>");
						}
						else if (iAccessType == (int)EnuQueryPolicyAccessType.Weekly)
						{
							objstrPolicies.Append("<WeeklyAccessDaysHeader>" + eShuttleResources.IDS_WeeklyAccessDays + "</WeeklyAccessDaysHeader>");
							objstrPolicies.Append("<TimeFromHeader>" + eShuttleResources.IDS_TimeFrom + "</TimeFromHeader>");
							objstrPolicies.Append("<TimeToHeader>" + eShuttleResources.IDS_TimeTo + "</TimeToHeader>");
							objstrPolicies.Append("\t\t<DaysWiseAccess>" + McstrNewLine);
							objstrPolicies.Append("\t\t\t<DayAllowed>" + row["DAYNAME"].ToString() + "</DayAllowed> " + McstrNewLine);
							// Times are reduced to their time of day; a value that cannot be
							// parsed leaves the element empty rather than failing the report.
							strTime = GetTimeString(row["TIMEFROM"].ToString());
							objstrPolicies.Append("\t\t\t<TimeFrom>" + strTime + "</TimeFrom> " + McstrNewLine);
							strTime = GetTimeString(row["TIMETO"].ToString());
							objstrPolicies.Append("\t\t\t<TimeTo>" + strTime + "</TimeTo> " + McstrNewLine);
							objstrPolicies.Append("\t\t</DaysWiseAccess>" + McstrNewLine);
						}
						else if (iAccessType == (int)EnuQueryPolicyAccessType.Monthly)
						{
							objstrPolicies.Append("<MonthlyAccessHeader>" + eShuttleResources.IDS_MonthlyAccess + "</MonthlyAccessHeader>");
							objstrPolicies.Append("<DaysHeader>" + eShuttleResources.IDS_Days + "</DaysHeader>");
							objstrPolicies.Append("\t\t<DaysWiseAccess>" + McstrNewLine);
							objstrPolicies.Append("\t\t\t<MonthAllowed>" + row["MONTHNAME"].ToString() + "</MonthAllowed> " + McstrNewLine);
							objstrPolicies.Append("\t\t\t<MonthDay>" + row["DAYLIST"].ToString() + "</MonthDay> " + McstrNewLine);
							objstrPolicies.Append("\t\t</DaysWiseAccess>" + McstrNewLine);
						}
					}
					objstrPolicies.Append("\t</policy>" + McstrNewLine);
				}
				objstrPolicies.Append("</policies>" + McstrNewLine);

				objLog.Debug("CENTRAL: Getting Policies : Success");
				return objstrPolicies;
			}
			catch (Exception ex)
			{
				objLog.Error("CENTRAL: " + ex.Message, ex);
				throw new BubbleUiException(ex.Message, ex);
			}
		}
		/// <summary>
		/// Get Roles xml
		/// </summary>
		/// <param name="pdsetUserProfile"></param>
		/// <param name="currentUser"></param>
		/// <returns></returns>
		private StringBuilder GetRoles(DataSet pdsetUserProfile, ILoggedInUser currentUser)
		{
			try
			{
				objLog.Debug("CENTRAL: Getting Roles : Started");
				StringBuilder objstrRoles = new StringBuilder();
				DataTable dtblRoles = pdsetUserProfile.Tables["Roles"];
				objstrRoles.Append("<RolesHeader>" + eShuttleResources.IDS_RolesHeader + "</RolesHeader>" + McstrNewLine);
				objstrRoles.Append("<RolesHeaderData>" + eShuttleResources.IDS_Role + "</RolesHeaderData>" + McstrNewLine);
				objstrRoles.Append("<roles>" + McstrNewLine);
				foreach (DataRow row in dtblRoles.Rows)
				{
					objstrRoles.Append("\t<role>" + McstrNewLine);
					// The role name is read by column position: the third column for SV30 or later
					// servers, the second for older ones, so the column order of the "Roles" table
					// matters.
					if ((int)currentUser.ServerVersion >= (int)EnumServerVersion.SV30)
					{
						objstrRoles.Append("\t\t<RoleAssigned>" + row[2].ToString() + "</RoleAssigned> " + McstrNewLine);
					}
					else
					{
						objstrRoles.Append("\t\t<RoleAssigned>" + row[1].ToString() + "</RoleAssigned> " + McstrNewLine);
					}

					objstrRoles.Append("\t</role>" + McstrNewLine);
				}
				objstrRoles.Append("</roles>" + McstrNewLine);
				objLog.Debug("CENTRAL: Getting Roles : Success");
				return objstrRoles;

			}
			catch (Exception ex)
			{
				objLog.Error("CENTRAL: " + ex.Message, ex);
				throw new BubbleUiException(ex.Message, ex);
			}
		}
		/// <summary>
		/// Get Header xml
		/// </summary>
		/// <returns></returns>
		private StringBuilder GetHeader()
		{
			objLog.Debug("CENTRAL: Getting Header : Started");
			StringBuilder objstrHeader = new StringBuilder();
			objstrHeader.Append("<headerdata>" + McstrNewLine);
			// The resource text is joined directly to the user name with no separator added here;
			// any spacing must come from the resource.
			objstrHeader.Append("<Header>" + eShuttleResources.IDS_UserProfile + mAuthentication.UserName + "</Header>" + McstrNewLine);
			// Formatted with the current culture's short date pattern, so the text varies by
			// machine locale.
			objstrHeader.Append("<ReportDate>" + eShuttleResources.IDS_DateOfReport + System.DateTime.Now.ToShortDateString() + "</ReportDate>" + McstrNewLine);
			objstrHeader.Append("<eShuttleUrl>" + eShuttleResources.IDS_CentralWebSiteAddress + mAuthentication.ApplicationUrl.ToString() + "</eShuttleUrl>" + McstrNewLine);
			objstrHeader.Append("</headerdata>" + McstrNewLine);
			objLog.Debug("CENTRAL: Getting Header : Success");
			return objstrHeader;
		}
		/// <summary>
		/// Get Footer xml
		/// </summary>
		/// <returns></returns>
		private StringBuilder GetFooter()
		{
			objLog.Debug("CENTRAL: Getting Footer : Started");
			StringBuilder objstrFooter = new StringBuilder();
			objstrFooter.Append("<footerdata>" + McstrNewLine);
			objstrFooter.Append("<CopyRight>" + eShuttleResources.IDS_CopyRight + "</CopyRight>" + McstrNewLine);
			objstrFooter.Append("</footerdata>" + McstrNewLine);
			objLog.Debug("CENTRAL: Getting Footer : Success");
			return objstrFooter;
		}
		/// <summary>
		/// Returns Time
		/// </summary>
		/// <param name="pstrTime"></param>
		/// <returns>string</returns>
		private string GetTimeString(string pstrTime)
		{
			objLog.Debug("CENTRAL: Getting Time String : Started parameter, pstrTime: " + pstrTime);
			string strConvertedTimeString = string.Empty;
			try
			{
				// Parsed with the current culture, then TimeOfDay.ToString gives hours, minutes
				// and seconds; for example, "1/1/2000 14:30" becomes "14:30:00".
				strConvertedTimeString = Convert.ToDateTime(pstrTime).TimeOfDay.ToString();
			}
			catch (Exception ex)
			{
				// Parse failures are only logged at debug level and swallowed, so the method
				// returns an empty string.
				objLog.Debug("CENTRAL: cannot convert string to date time ", ex);
			}
			objLog.Debug("CENTRAL: Getting Time String : Success");
			return strConvertedTimeString;
		}
		#endregion
	}
}
