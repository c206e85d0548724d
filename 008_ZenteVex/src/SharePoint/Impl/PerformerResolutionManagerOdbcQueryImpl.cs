/*
 * Resolves workflow performers by running an ODBC query whose first column holds login names, and
 * turns each row into a user record through GetUser. When a reference id is given, the SharePoint
 * list item it names feeds the query in one of two ways: the fields listed in theArguments become
 * typed command parameters, or, with no arguments, values are substituted into the query text
 * through ProcessArgumentSubstitutions. With no arguments, any @svoriginator token is also bound
 * to the lower-cased login name. The reader and connection are closed in a finally block, and an
 * empty connection string or query only logs a warning, so the method returns null.
 */
namespace ZenteVex.SharePoint.Impl {
	using System.Reflection;
	using Microsoft.SharePoint;
	using ZenteVex.Model;
	using ZenteVex.SVCore;
	using ZenteVex.View;
	using ZenteVex.WorkFlow;



	public class PerformerResolutionManagerOdbcQueryImpl : PerformerResolutionManagerQueryCommon, IPerformerResolutionManager {

		private static SVLogger logger = SVLogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType.ToString());
		private static SVLogger trace_logger = SVLogManager.GetLogger("Trace." + MethodBase.GetCurrentMethod().DeclaringType.ToString());
		private static SVLogger timer_logger = SVLogManager.GetLogger("Timer." + MethodBase.GetCurrentMethod().DeclaringType.ToString());
		private static System.Resources.ResourceManager rm = new System.Resources.ResourceManager("ZenteVex.ZenteVex", System.Reflection.Assembly.GetExecutingAssembly());





		/*
		 * The constructor is here so that the arguments can be validated
		 * at design time.  Also so that loading up of the arguments at
		 * execution time is somewhat faster.
		 */
		public PerformerResolutionManagerOdbcQueryImpl(string theArguments) : base(theArguments) {
		}





		public override System.Collections.IList DoQuery(SVTransactionContext theTransactionContext, System.Guid theSiteGuid, System.Guid theWebGuid, string theLoginName, string theReferenceId, string theQuery, string theArguments, string theFormXml) {

			trace_logger.Entering();


			System.Collections.IList ar = null;

				// ConnectionString comes from the base class, built from the constructor
				// arguments; when it is empty, ar stays null and null is returned.
				if (ConnectionString != null && ConnectionString.Length > 0) {

					if (theQuery != null && theQuery.Length > 0) {

						/*
						 * Create the query based on the arguments, running substitutions
						 * on the argument substrings.
						 */

						System.Data.Odbc.OdbcConnection conn = null;
						System.Data.Odbc.OdbcDataReader rdr = null;
						try {

							conn = new System.Data.Odbc.OdbcConnection(ConnectionString);
							conn.Open();
							System.Data.Odbc.OdbcCommand cmd = conn.CreateCommand();

							// Without a reference id, no list item is read and the query runs as
							// given, apart from the @svoriginator replacement below.
							if (theReferenceId != null && theReferenceId.Length > 0) {

								ReferenceId refId = new ReferenceId(theReferenceId);

								using (SiteWebPair theSiteWebPair = SVCoreUtility.GetSiteWebPair(theSiteGuid, theWebGuid)) {

									SPSite theSite = theSiteWebPair.Site;
									SPWeb theWeb = theSiteWebPair.Web;

									// Find the SPList corresponding to the list with the
									// request, and the SPListItem corresponding to to the
									// request itself.
									SPList theSPList = theWeb.Lists[new System.Guid(refId.GetListGuid())];
									SPListItem theSPListItem = SVUtility.GetListItem(theReferenceId, theWeb);

									if (theArguments != null && theArguments.Length > 0) {

										char[] sepchar = new char[] { ',' };
										// For example, "[Amount], [Due]" splits into "[Amount]"
										// and " [Due]", and the trim turns them into "Amount" and
										// "Due"; parameters are added in this order.
										string[] args = theArguments.Split(sepchar);
										System.Data.Odbc.OdbcParameterCollection theParams = cmd.Parameters;

										for (int j = 0; j < args.Length; j++) {

											string theItem = args[j].Trim(new char[] { ' ', '[', ']' });
									
											// The field's type string, not the item value's
											// runtime type, decides which ODBC type the parameter
											// gets.
											SPField theField = theSPList.Fields[theItem];
											string type = theField.TypeAsString;
									
											object o = null;
											try {

												o = theSPListItem[theItem];
												// A null or empty field value ends the whole method
												// with null instead of a list, and no query is run;
												// the finally block still closes the connection.
												if (o == null || (o.GetType() == typeof(string) && ((string) o).Length == 0)) {
													return null;
												}

												System.Data.Odbc.OdbcParameter param = null;

												// For example, a Numeric value "42" is bound as Int
												// 42, a Date or DateTime value is parsed into a
												// DateTime, and any other type is sent as NVarChar
												// text.
												if (type == "Numeric") {
													param = theParams.Add(theItem, System.Data.Odbc.OdbcType.Int);
													param.Value = System.Convert.ToInt32(o.ToString());
												} else if (type == "Date" || type == "DateTime") {
													param = theParams.Add(theItem, System.Data.Odbc.OdbcType.Date);
													param.Value = System.DateTime.Parse(o.ToString());
												} else {
													param = theParams.Add(theItem, System.Data.Odbc.OdbcType.NVarChar);
													param.Value = o.ToString();
												}

											} catch (System.Exception e) {
												logger.Error("Exception thrown: {0}", e.ToString());
												// Any lookup or conversion failure is logged, then
												// rethrown with a resource message naming the field;
												// the outer catch logs it a second time.
												throw new System.Exception(string.Format(rm.GetString("SharePoint.Impl.PerformerResolutionManagerOdbcQueryImpl.FieldRetrievalError"), theItem));
											}
										}

									} else {

										/*
										 * Need to handle FormEx form types.
										 */
										string theItemFormXml = null;
										// For FormEx lists, the item's FormXml column is read so
										// the substitutions can draw on form values.
										if (SVCoreUtility.IsFormExList(theSPList)) {
											theSPListItem = SVUtility.GetListItem(theReferenceId, theWeb);
											theItemFormXml = (string) theSPListItem["FormXml"];
										}
										ZenteVex.Model.ISVUser theCurrentUser = GetCurrentUser(theWeb, theLoginName);
										
										theQuery = ProcessArgumentSubstitutions(theQuery, theWeb, theCurrentUser, theReferenceId, theItemFormXml, true, false);

									}



								} // end of connection context.
							}



							// @svoriginator is handled only when no field parameters were added.
							if (theArguments == null || theArguments.Length == 0) {

								// Need to do the .replace manually as the .Parameters.Add()
								// API does not add to the correct place on the query.
								if (theQuery.IndexOf("@svoriginator") != -1) {

									System.Data.Odbc.OdbcParameterCollection theParams = cmd.Parameters;
									// For example, "WHERE owner = @svoriginator" becomes "WHERE
									// owner = ?", and the added parameter supplies the lower-cased
									// login name.
									theQuery = theQuery.Replace("@svoriginator", "?");
									System.Data.Odbc.OdbcParameter param = theParams.Add("@svoriginator", System.Data.Odbc.OdbcType.NVarChar);
									param.Value = theLoginName.ToLower();

								}

							}


							cmd.CommandText = theQuery;

							rdr = cmd.ExecuteReader();
							ar = new System.Collections.ArrayList();
							while (rdr.Read()) {

								// Only column 0 is read, as a string trimmed of surrounding
								// spaces.
								string loginName = rdr.GetString(0).Trim();
							
								// Rows whose login GetUser cannot resolve (null) are skipped, so
								// the list can hold fewer entries than the reader returned.
								System.Collections.IList ar2 = GetUser(loginName, theSiteGuid, theWebGuid);
								if (ar2 != null) {

									/*
									 * GetUser returns either null, or a list with
									 * four elements, in the following order -- 
									 * -[0] : id
									 * -[1] : name
									 * -[2] : loginName
									 * -[3] : email
									 */

									ar.Add(ar2);
								}
							}

						} catch (System.Exception e) {
							logger.Error("Exception thrown: {0}", e.ToString());
							throw e;
						} finally {
							if (rdr != null) {
								rdr.Close();
							}
							if (conn != null) {
								conn.Close();
							}
						}

					} else {
						logger.Warn("The query string was either null or zero-length.");
					}

				} else {
					logger.Warn("The connection string was either null or zero-length.");
				}

			trace_logger.Exiting();
			return ar;
		}
	}
}
