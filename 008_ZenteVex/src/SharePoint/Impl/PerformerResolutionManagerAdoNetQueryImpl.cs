/*
 * Resolves workflow participants by running a configured query against an external database over
 * OLE DB and mapping each returned login name to a user entry. DoQuery runs all its work under
 * elevated privileges. It binds query parameters from the fields of a SharePoint list item, or
 * from the caller's login name, or substitutes values straight into the query text, then executes
 * the query and reads the rows. ConnectionString and IsStoredProcedure are inherited from the base
 * class, which receives the constructor arguments. The result is null when the connection string
 * or query is empty, or when a bound field is empty.
 */
using System;
using RaltaFen;
using System.Collections;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Utilities;
using System.Data.OleDb;
using Microsoft.SharePoint.Administration;
using ZenteVex.SVCore;
using System.Reflection;
using System.Resources;
using RaltaFen.DataAccessLayer;
using System.Data;
using ZenteVex.View;
using ZenteVex.Model;



namespace ZenteVex.SharePoint.Impl {
	public class PerformerResolutionManagerAdoNetQueryImpl : PerformerResolutionManagerQueryCommon, IPerformerResolutionManager {

		/// <summary>
		/// The log4net logger
		/// </summary>
		private static SVLogger logger = SVLogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType.ToString());


		/// <summary>
		/// The log4net trace logger
		/// </summary>
		private static SVLogger trace_logger = SVLogManager.GetLogger("Trace." + MethodBase.GetCurrentMethod().DeclaringType.ToString());


		/// <summary>
		/// The log4net timer logger
		/// </summary>
		private static SVLogger timer_logger = SVLogManager.GetLogger("Timer." + MethodBase.GetCurrentMethod().DeclaringType.ToString());


		/// <summary>
		/// The Resource Manager for localized Messages
		/// </summary>
		private static ResourceManager rm = new ResourceManager("ZenteVex.ZenteVex", Assembly.GetExecutingAssembly());


		public PerformerResolutionManagerAdoNetQueryImpl(String theArguments) : base(theArguments) {
		}


		/// <summary>
		/// Returns the list built inside the elevated delegate, or null if the query never runs.
		/// Each entry is whatever GetUser returns for a row's login name, and rows naming unknown
		/// users are left out.
		/// </summary>
		public override IList DoQuery(SVTransactionContext theTransactionContext, Guid theSiteGuid, Guid theWebGuid, String theLoginName, String theReferenceId, String theQuery, String theArguments, string theFormXml) {
			// Entering trace
			trace_logger.Entering();

			// Trace information
			if (logger.IsDebugEnabled) {
				logger.Debug("Site GUID: {0}", theSiteGuid.ToString());
				logger.Debug("Web GUID: {0}", theWebGuid.ToString());
				logger.Debug("Login Name: {0}", theLoginName);
				logger.Debug("Reference ID: {0}", theReferenceId);
				logger.Debug("Query: {0}", theQuery);
				logger.Debug("Arguments: {0}", theArguments);
				logger.Debug("Form XML: {0}", theFormXml);
			}
			// what is returned
			IList mList = null;

			// mList and theQuery are captured by the delegate, so values assigned inside it are
			// the ones returned and executed once it finishes.
			SVCoreUtility.RunWithElevatedPrivileges(delegate() {

				// Set to false when any bound field is empty; the connection is still opened and
				// closed, but the query is skipped and mList stays null.
				bool processFurther = true;
				if (this.ConnectionString != null && this.ConnectionString.Length > 0) {
					// Trace
					logger.Info("Connection String is non-null.");

					if (theQuery != null && theQuery.Length > 0) {
						// Trace
						logger.Info("Query is non-null.");

						// Debug
						if (logger.IsDebugEnabled)
							logger.Debug("Query: {0}", theQuery);

						OleDbConnection conn = null;
						OleDbDataReader r = null;
						try {
							// Create the connection
							conn = new OleDbConnection(this.ConnectionString);
							conn.Open();

							// Create the command
							OleDbCommand cmd = conn.CreateCommand();

							// When set, theQuery is used as the procedure name rather than SQL
							// text.
							if (this.IsStoredProcedure)
								cmd.CommandType = CommandType.StoredProcedure;

							// With a reference id, parameters come from the referenced list item;
							// without one, only the originator placeholder is handled.
							if (theReferenceId != null && theReferenceId.Length > 0) {
								if (logger.IsDebugEnabled) {
									logger.Debug("Reference Id: {0}", theReferenceId);
								}
										ReferenceId theRefreenceIdObj = new ReferenceId(theReferenceId);
								using (SiteWebPair swp = SVCoreUtility.GetSiteWebPair(theSiteGuid, theWebGuid)) {
									SPSite theSite = swp.Site;
									SPWeb theWeb = swp.Web;
										SPList refList = theWeb.Lists[new Guid(theRefreenceIdObj.GetListGuid())];
										SPListItem curListItem = SVUtility.GetListItem(theReferenceId, theWeb);

										// Three mutually exclusive cases: bind the named fields as
										// parameters, bind the originator, or substitute values
										// into the query text.
										if (theArguments != null && theArguments.Length > 0) {
											if (logger.IsDebugEnabled) {
												logger.Debug("Arguments: {0}", theArguments);
											}
											OleDbParameterCollection cmdParams = cmd.Parameters;
											// For example, "[Region], Amount" yields the tokens
											// "Region" and "Amount". OLE DB binds parameters by
											// position, so the token order must match the
											// placeholder order in the query.
											String[] argTokenArray = theArguments.Split(',');
											for (int i = 0; i < argTokenArray.Length; i++) {
												String argToken = (argTokenArray[i]).Trim(' ', '[', ']');
												if (logger.IsDebugEnabled) {
													logger.Debug("Processing Field Name '{0}' at position {1}.", argToken, i);
												}
												// The token must be a field name in the referenced
												// list; its type string picks the OLE DB parameter
												// type below.
												SPField theField = refList.Fields[argToken];
												String theType = theField.TypeAsString;
												if (logger.IsDebugEnabled) {
													logger.Debug("Field Type: {0}", theType);
												}
												try {
													if (logger.IsDebugEnabled) {
														logger.Debug("About to get the field '{0}'.", argToken);
													}
													object theFieldValue = curListItem[argToken];
													if (logger.IsDebugEnabled) {
														logger.Debug("List item: {0}", theFieldValue);
													}
													// NULL value handling
													if (theFieldValue == null || (theFieldValue.GetType() == typeof(String) && ((string)theFieldValue).Length == 0)) {
														logger.Info("Field was NULL.  Returning NULL.");
														processFurther = false;
													} else {
														OleDbParameter aParam = null;
														// Numeric fields are parsed from their text with
														// Convert.ToInt32, so "42" binds as 42, while a
														// value like "3.5" throws and is reported through
														// the catch below.
														if (theType == "Numeric") {
															logger.Info("About to add a numeric argument.");
															aParam = cmdParams.Add(argToken, System.Data.OleDb.OleDbType.Integer);
															aParam.Value = Convert.ToInt32(theFieldValue.ToString());
														}
														else if (theType == "Date" || theType == "DateTime") {
															logger.Info("About to add a date argument.");
															aParam = cmdParams.Add(argToken, System.Data.OleDb.OleDbType.Date);
															aParam.Value = DateTime.Parse(theFieldValue.ToString());
														} else {
															logger.Info("About to add a string argument.");
															aParam = cmdParams.Add(argToken, System.Data.OleDb.OleDbType.VarWChar);
															aParam.Value = theFieldValue.ToString();
														}
													}
												} catch (Exception e1) {
													// Any failure while reading or converting a field is
													// replaced by a localized error naming the field;
													// the original exception only reaches the log.
													logger.Error("Exception thrown: {0}", e1.ToString());
													throw new Exception(String.Format(rm.GetString("SharePoint.Impl.PerformerResolutionManagerAdoNetQueryImpl.FieldRetrievalError")
																															, argToken));
												}
											}
										} else if (theQuery.IndexOf("@svoriginator") != -1) {
											logger.Info("About to add the Originator.");
											OleDbParameterCollection cmdParams = cmd.Parameters;
											// The placeholder is rewritten to a positional "?",
											// and the lowercased login name is bound as the
											// parameter.
											theQuery = theQuery.Replace("@svoriginator", "?");
											OleDbParameter aParam = cmdParams.Add("@svoriginator", System.Data.OleDb.OleDbType.VarWChar);
											aParam.Value = theLoginName.ToLower();
										} else {
											String formXml = null;

											if (SVCoreUtility.IsFormExList(refList)) {
												logger.Info("About to get the form XML.");
												curListItem = SVUtility.GetListItem(theReferenceId, theWeb);
												formXml = (String)curListItem["FormXml"];
											}
											ISVUser currentUser = GetCurrentUser(theWeb, theLoginName);
											// Here no parameters are bound; values for the current
											// user, the item and, for FormEx lists, its FormXml
											// are written into the query text.
											theQuery = ProcessArgumentSubstitutions(theQuery, theWeb, currentUser, theReferenceId, formXml, true, false);
										}
								}
							} else {
								// Setup argument parameters in the command to be a connected to Oledb.
								if (theQuery.IndexOf("@svoriginator") != -1) {
									logger.Info("About to add the Originator.");
									OleDbParameterCollection cmdParams = cmd.Parameters;
									theQuery = theQuery.Replace("@svoriginator", "?");
									OleDbParameter aParam = cmdParams.Add("@svoriginator", System.Data.OleDb.OleDbType.VarWChar);
									aParam.Value = theLoginName.ToLower();
								}
							}

							if (processFurther) {
								// Execute query
								if (logger.IsDebugEnabled) {
									logger.Debug("Setting command query to: {0}", theQuery);
								}
								// CommandText is set only now, so the rewritten or substituted
								// query is the one that executes.
								cmd.CommandText = theQuery;
								r = cmd.ExecuteReader();
								// Build the participant list
								mList = new ArrayList();
								while (r.Read()) {
										// Get the participant
										// retrieve user information from results
										string userName = r.GetString(0).Trim();
										if (logger.IsDebugEnabled) {
											logger.Debug("Participant Name: {0}", userName);
										}

										IList userInfo = GetUser(userName, theSiteGuid, theWebGuid);
										if (userInfo != null) {
											logger.Info("The user was found and is being added.");
											mList.Add(userInfo);
										} else {
											logger.Info("The user was NOT found.");
										}
								}
							}
						} catch (Exception e) {
							logger.Error("Exception thrown: {0}", e.ToString());
							// Rethrows with the original stack after logging; the finally block
							// still closes the resources.
							throw;
						} finally {
							// The reader is closed before the connection that it reads from.
							if (r != null)
								r.Close();

							if (conn != null)
								conn.Close();
						}
					} else {
						// Trace
						logger.Warn("The query string was either null or zero-length.");
					}
				} else {
					// Trace
					logger.Warn("The connection string was either null or zero-length.");
				}

			});
			// Exiting trace and returning value
			trace_logger.Exiting();
			// Null on every path that skips execution; otherwise a list, which may be empty.
			return mList;
		}
	}
}
