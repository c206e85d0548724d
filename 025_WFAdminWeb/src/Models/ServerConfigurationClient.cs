/*
 * Connects the admin web layer to the workflow server configuration store for plugins, participant
 * resolvers and form controls. Each public method resolves a SharePoint web application from a
 * URL, builds a WFServerConfiguration keyed by that application's Id, and calls into it. When no
 * application is found, most methods return an HttpStatusCodeResult with status 400 instead of
 * data, while the plugin methods return null or false. Add and update paths first pass the XML
 * metadata through ValidateNewEntry or ValidateExistingEntry, which validate it against an XSD
 * taken from a cached table of configuration types; ValidateNewEntry also rejects a name that
 * already exists. List methods filter, sort and page rows in memory and return anonymous objects
 * shaped for serialization.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web;
using System.Data;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Web.Mvc;
using RaltaFen.DataAccessLayer;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Administration;
using System.Xml;
using System.Xml.Schema;
using System.IO;
using System.Text;
using Microsoft.SharePoint.Utilities;
using System.Diagnostics;

namespace WFAdminWeb.Models
{
    /// <summary>
    /// All members are static and the class holds no per-call state beyond the two loggers; each
    /// public method creates its own WFServerConfiguration for the resolved web application, and
    /// the private helpers receive that instance rather than creating one.
    /// </summary>
    public class ServerConfigurationClient
    {
        #region Logger
        /// <summary>
        /// Resolves the declaring type through reflection at static initialization, so the logger
        /// name follows the class name even if the class is renamed.
        /// </summary>
        private static ZenteVex.SVCore.SVLogger logger = ZenteVex.SVCore.SVLogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType.ToString());
        /// <summary>
        /// Same type name with a "Trace." prefix, giving a separate logger that only records
        /// Entering and Exiting calls.
        /// </summary>
        private static ZenteVex.SVCore.SVLogger trace_logger = ZenteVex.SVCore.SVLogManager.GetLogger("Trace." + System.Reflection.MethodBase.GetCurrentMethod().DeclaringType.ToString());
        #endregion
        
        #region Server Configuration
        /// <summary>
        /// Function to return server configurations count.
        /// </summary>
        /// <param name="URL"></param>
        /// <returns></returns>
        public static object GetServerConfigurationDataAndCount(string url)
        {
            // Loads every configuration row for the web application and condenses it into one
            // summary entry per Type value.
            trace_logger.Entering();

            // Declared as object because it ends up holding either the summary list or an
            // HttpStatusCodeResult; callers must check which one they received.
            object ostrCount = null;
            List<object> oColl = new List<object>();
            SPWebApplication oWebApp = SharePointClient.GetWebApplication(url);
            if (oWebApp != null)
            {
                WFServerConfiguration objServerConfiguration = new WFServerConfiguration(oWebApp.Id.ToString());
                DataSet dsServerConfigData = objServerConfiguration.GetServerConfigurationDataAndCount();
                // Only the first table of the returned DataSet is read; any further tables are
                // ignored.
                DataTable dt = dsServerConfigData.Tables[0];
                // Groups rows by the raw "Type" column value; Count and Values are captured per
                // group so the loop below needs no second pass over the table.
                var query = from theRow in dt.AsEnumerable()
                            group theRow by theRow["Type"] into grps
                            select new { Key = grps.Key, Count = grps.Count(), Values = grps };

                foreach (var grps in query)
                {
                    string sType = string.Empty;
                    // The group key is typed as object, so it is converted to int before it can be
                    // compared with the enum-based case labels.
                    int iType = Convert.ToInt32(grps.Key);
                    switch (iType)
                    {
                        case (int)WFServerConfigurationTypes.Plugin:
                            sType = Resources.Resource.SVAdminWeb_Page_ServerConfig_Plugin;
                            break;
                        case (int)WFServerConfigurationTypes.ParticipantResolver:
                            sType = Resources.Resource.SVAdminWeb_Page_ServerConfig_PR;
                            break;
                        case (int)WFServerConfigurationTypes.InfoPathControl:
                            sType = Resources.Resource.SVAdminWeb_Page_ServerConfig_FormControl;
                            break;
                        // Any Type value that matches none of the known cases is labelled as a
                        // plugin, so an unexpected type still produces an entry rather than being
                        // dropped.
                        default:
                            sType = Resources.Resource.SVAdminWeb_Page_ServerConfig_Plugin;
                            break;
                    }
                    // Builds a comma-separated list of the names in this group; every name is
                    // followed by ", " and the trailing separator is trimmed afterwards.
                    StringBuilder stringBuilder = new StringBuilder();
                    foreach (var value in grps.Values)
                    {
                        stringBuilder.Append(value["Name"]);
                        stringBuilder.Append(", ");
                    }
                    string stringBuilderSub = stringBuilder.ToString();
                    // Example: names "Alpha" and "Beta" give "Alpha, Beta, ", which trims to
                    // "Alpha, Beta". TrimEnd strips every trailing comma and space, so a name that
                    // itself ends in a comma or space also loses those characters.
                    stringBuilderSub = stringBuilderSub.TrimEnd(',', ' ');
                    // Anonymous object shaped for serialization: the raw type key, its localized
                    // label, the row count and the joined name list.
                    var server_status = new
                    {
                        type = grps.Key,
                        type_value = sType,
                        count = grps.Count,
                        names = stringBuilderSub
                    };
                    oColl.Add(server_status);
                }
                ostrCount = oColl;
            }
            else
            {
                // Returned in place of data so the caller can hand it straight back as a 400
                // response.
                ostrCount = new HttpStatusCodeResult(HttpStatusCode.BadRequest, Resources.Resource.WFAdminWeb_Models_SharepointClient_WebAppNotFound);
            }
            trace_logger.Exiting();
            return ostrCount;
        }
        #endregion

        #region Plugins
        /// <summary>
        /// This method returns all the plugins
        /// </summary>
        /// <param name="URL"></param>
        /// <returns></returns>
        public static DataTable GetAllPlugins(string url)
        {
            // Returns the plugin table for the web application, or null when the application is
            // not found or the data layer throws; the exception message is only logged.
            trace_logger.Entering();
            DataTable oTable = null;

            try
            {
                SPWebApplication oWebApp = SharePointClient.GetWebApplication(url);
                if (oWebApp != null)
                {
                    logger.Info("Found web app for url: {0}", url);
                    WFServerConfiguration objServerConfiguration = new WFServerConfiguration(oWebApp.Id.ToString());
                    // The returned table is passed through unchanged, with no filtering or paging
                    // as in the participant resolver and form control methods.
                    oTable = objServerConfiguration.GetAllPlugins();
                }
                trace_logger.Exiting();
                return oTable;
            }
            catch (Exception e)
            {
                logger.Error("Exception occured: {0}", e.Message);
                trace_logger.Exiting();
                return oTable;
            }
        }

        /// <summary>
        /// This method returns a particular plugin.
        /// </summary>
        /// <param name="URL"></param>
        /// <param name="Name"></param>
        /// <returns></returns>
        public static DataTable GetPlugin(string url, string name)
        {
            // Same flow as GetAllPlugins but looks up one plugin by name; null again covers both a
            // missing web application and a failure.
            trace_logger.Entering();
            DataTable oTable = null;

            try
            {
                SPWebApplication oWebApp = SharePointClient.GetWebApplication(url);
                if (oWebApp != null)
                {
                    logger.Info("Found web app for url: {0}", url);
                    WFServerConfiguration objServerConfiguration = new WFServerConfiguration(oWebApp.Id.ToString());
                    oTable = objServerConfiguration.GetPlugin(name);
                }
                trace_logger.Exiting();
                return oTable;
            }
            catch (Exception e)
            {
                logger.Error("Exception occured: {0}", e.Message);
                trace_logger.Exiting();
                return oTable;
            }
        }

        /// <summary>
        /// Add new plugin to the server.
        /// </summary>
        /// <param name="URL"></param>
        /// <param name="Xml"></param>
        /// <param name="Name"></param>
        /// <param name="strMessage"></param>
        /// <returns></returns>
        public static bool AddPlugin(string url, string metadata, string name, out string strMessage)
        {
            // Returns true only when the web application is found, validation passes and the
            // insert completes without throwing; strMessage explains a false result.
            trace_logger.Entering();

            bool blnResult = false;
            // Set before the try so the out parameter is assigned on every path, including when
            // the web application is not found and false is returned with an empty message.
            strMessage = string.Empty;

            try
            {
                SPWebApplication oWebApp = SharePointClient.GetWebApplication(url);
                if (oWebApp != null)
                {
                    logger.Info("Found web app for url: {0}", url);
                    WFServerConfiguration objServerConfiguration = new WFServerConfiguration(oWebApp.Id.ToString());
                    // Validation must precede the insert: it rejects a plugin name that already
                    // exists and metadata that does not match the plugin XSD, filling strMessage
                    // in either case.
                    if (!ValidateNewEntry(objServerConfiguration, name, metadata, WFServerConfigurationTypes.Plugin, out strMessage))
                    {
                        logger.Info("Validation failed. Validation Message: {0}", strMessage);
                        // Returns before the insert, so a rejected entry leaves the store
                        // unchanged.
                        return false;
                    }
                    logger.Info("Inserting plugin name: {0}", name);
                    objServerConfiguration.InsertPlugin(metadata, name);
                    blnResult = true;
                }
            }
            catch (Exception e)
            {
                logger.Error("Exception occured: {0}", e.Message);
                // Appended rather than assigned, so any text already placed in strMessage during
                // validation is kept in front of the error.
                strMessage += " Error: " + e.Message;
                blnResult = false;
            }
            trace_logger.Exiting();
            return blnResult;
        }

        /// <summary>
        /// Update a particular plugin.
        /// </summary>
        /// <param name="URL"></param>
        /// <param name="Id"></param>
        /// <param name="strXml"></param>
        /// <param name="strName"></param>
        /// <param name="oStatus"></param>
        /// <param name="strMessage"></param>
        /// <returns></returns>
        public static bool UpdatePlugin(string url, int id, string strMetaData, string strName, out string strMessage)
        {
            // Validates the new metadata against the plugin XSD and then updates the row with the
            // given id; no duplicate-name check is made, because the row being updated already
            // holds a name.
            trace_logger.Entering();

            bool blnResult = false;
            strMessage = string.Empty;
            try
            {
                SPWebApplication oWebApp = SharePointClient.GetWebApplication(url);
                if (oWebApp != null)
                {
                    logger.Info("Found web app for url: {0}", url);
                    WFServerConfiguration objServerConfiguration = new WFServerConfiguration(oWebApp.Id.ToString());
                    if (!ValidateExistingEntry(objServerConfiguration, strMetaData, WFServerConfigurationTypes.Plugin, out strMessage))
                    {
                        logger.Info("Validation failed. Validation Message: {0}", strMessage);
                        return false;
                    }
                    logger.Info("Updating plugin id: {0}", id);
                    // The status is always written as Enable, so updating a plugin through this
                    // method enables it whatever its previous status.
                    objServerConfiguration.UpdatePlugin(id, strMetaData, strName, WFServerConfigurationStatusTypes.Enable);
                    blnResult = true;
                }
            }
            catch (Exception e)
            {
                logger.Error("Exception occured: {0}", e.Message);
                strMessage += " Error: " + e.Message;
                blnResult = false;
            }
            trace_logger.Exiting();
            return blnResult;
        }

        /// <summary>
        /// Delete a plugin.
        /// </summary>
        /// <param name="URL"></param>
        /// <param name="Id"></param>
        /// <returns></returns>
        public static bool DeletePlugin(string url, int id)
        {
            // Deletes by id without validation; the result is false both when the web application
            // is missing and when the delete throws, and the exception is only logged.
            trace_logger.Entering();

            bool blnResult = false;
            try
            {
                SPWebApplication oWebApp = SharePointClient.GetWebApplication(url);
                if (oWebApp != null)
                {
                    logger.Info("Found web app for url: {0}", url);
                    WFServerConfiguration objServerConfiguration = new WFServerConfiguration(oWebApp.Id.ToString());
                    logger.Info("Deleting plugin id: {0}", id);
                    objServerConfiguration.DeletePlugin(id);
                    blnResult = true;
                }
            }
            catch (Exception e)
            {
                logger.Error("Exception occured: {0}", e.Message);
            }
            trace_logger.Exiting();
            return blnResult;
        }
        #endregion

        #region Participant Resolvers
        /// <summary>
        /// This function returns all the participant resolvers.
        /// </summary>
        /// <param name="URL"></param>
        /// <returns></returns>
        public static object GetAllParticipantResolvers(string url, int pagenumber, int pagesize, string namefilter, string descfilter, string ordersort)
        {
            // Returns one page of participant resolvers after optional case-insensitive substring
            // filters on Name and MetaData and a sort that always starts with Name.
            trace_logger.Entering();
            object oData = null;
            DataTable oTable = null;
            SPWebApplication oWebApp = SharePointClient.GetWebApplication(url);
            if (oWebApp != null)
            {
                // Builds the DataView sort expression; for example "DESC" gives "Name DESC", and
                // null gives "Name " which sorts by Name ascending.
                ordersort = "Name " + (ordersort == null ? string.Empty : ordersort);
                WFServerConfiguration objServerConfiguration = new WFServerConfiguration(oWebApp.Id.ToString());
                oTable = objServerConfiguration.GetAllParticipantResolvers();

                // Null filters become empty strings so the Trim and IsNullOrEmpty checks below can
                // run without a null check of their own.
                namefilter = namefilter == null ? string.Empty : namefilter;
                descfilter = descfilter == null ? string.Empty : descfilter;

                if (!string.IsNullOrEmpty(namefilter.Trim()))
                {
                    namefilter = namefilter.Trim().ToLower();
                    // Lower-casing both the cell and the filter makes the match case-insensitive;
                    // for example filter " Mgr " matches a row named "LineMGR".
                    var query = oTable.AsEnumerable().Where(row => row.Field<String>("Name").ToLower().Contains(namefilter));
                    // CopyToDataTable throws when the sequence is empty, so no match is
                    // represented by setting the table to null instead.
                    if (query.Count() > 0)
                    {
                        oTable = query.CopyToDataTable<DataRow>();
                    }
                    else
                    {
                        oTable = null;
                    }
                }
                // The description filter runs on what the name filter left, so both filters must
                // match; it is skipped once the table is null.
                if (!string.IsNullOrEmpty(descfilter.Trim()) && oTable != null)
                {
                    descfilter = descfilter.Trim().ToLower();
                    var query = oTable.AsEnumerable().Where(row => row.Field<String>("MetaData").ToLower().Contains(descfilter));
                    if (query.Count() > 0)
                    {
                        oTable = query.CopyToDataTable<DataRow>();
                    }
                    else
                    {
                        oTable = null;
                    }
                }

                if ((oTable != null) && (oTable.Rows.Count > 0))
                {
                    int pagecount = 0;
                    // Sorting through DefaultView and copying it back with ToTable gives a new
                    // table whose rows are physically in sort order, which the Skip and Take below
                    // rely on.
                    oTable.DefaultView.Sort = ordersort;
                    oTable = oTable.DefaultView.ToTable();

                    // Rounds the page count up; for example 23 rows with pagesize 10 gives 23 % 10
                    // = 3, so 23 / 10 + 1 = 3 pages. pagesize must be positive, since zero throws
                    // a DivideByZeroException here.
                    if ((oTable.Rows.Count % pagesize) == 0)
                    {
                        pagecount = (oTable.Rows.Count / pagesize);
                    }
                    else
                    {
                        pagecount = (oTable.Rows.Count / pagesize) + 1;
                    }

                    // Projects each row into an anonymous object with the six columns the client
                    // uses.
                    var query = from pr in oTable.AsEnumerable()
                                select new
                                {
                                    Id = pr["Id"],
                                    Guid = pr["Guid"],
                                    Name = pr["Name"],
                                    MetaData = pr["MetaData"],
                                    Status = pr["Status"],
                                    Type = pr["Type"],
                                };

                    // pagenumber is 1-based; with pagesize 10, page 3 skips 20 rows and takes up
                    // to 10, so 23 rows leave 3 on that page. A page beyond the last yields an
                    // empty sequence, and the query is only evaluated when the result is
                    // enumerated.
                    var part_resolvers = query.Skip((pagenumber - 1) * pagesize).Take(pagesize);

                    // count is the number of rows after filtering, not the total stored in the
                    // table.
                    var o_response = new { pages = pagecount, count = oTable.Rows.Count, participantresolvers = part_resolvers };

                    oData = o_response;
                }
                else
                {
                    // Reached when a filter matched nothing, giving a null list, or when the
                    // unfiltered table had no rows, giving the empty table itself.
                    var o_response = new { pages = 0, count = 0, participantresolvers = oTable };
                    oData = o_response;
                }
            }
            else
            {
                oData = new HttpStatusCodeResult(HttpStatusCode.BadRequest, Resources.Resource.WFAdminWeb_Models_SharepointClient_WebAppNotFound);
            }
            trace_logger.Exiting();
            return oData;
        }

        /// <summary>
        /// This function returns only one participant resolver record.
        /// </summary>
        /// <param name="URL"></param>
        /// <param name="Name"></param>
        /// <returns></returns>
        public static object GetParticipantResolver(string url, string name)
        {
            // Looks up participant resolvers by name and returns them ordered by Name as the same
            // six-column shape used by the list method, without paging.
            trace_logger.Entering();
            object oData = null;
            SPWebApplication oWebApp = SharePointClient.GetWebApplication(url);
            if (oWebApp != null)
            {
                WFServerConfiguration objServerConfiguration = new WFServerConfiguration(oWebApp.Id.ToString());

                DataTable oTable = objServerConfiguration.GetParticipantResolver(name);
                // The query is deferred, so the rows are read and ordered only when the caller
                // enumerates the result, for example during serialization.
                var query = from pr in oTable.AsEnumerable().OrderBy(pr => pr["Name"])
                            select new
                            {
                                Id = pr["Id"],
                                Guid = pr["Guid"],
                                Name = pr["Name"],
                                MetaData = pr["MetaData"],
                                Status = pr["Status"],
                                Type = pr["Type"],
                            };
                oData = query;
            }
            else
            {
                oData = new HttpStatusCodeResult(HttpStatusCode.BadRequest, Resources.Resource.WFAdminWeb_Models_SharepointClient_WebAppNotFound);
            }
            trace_logger.Exiting();
            return oData;
        }

        /// <summary>
        /// This function updates a participant resolver definition.
        /// </summary>
        /// <param name="URL"></param>
        /// <param name="Id"></param>
        /// <param name="strMetaData"></param>
        /// <param name="strName"></param>
        /// <param name="oStatus"></param>
        /// <param name="strMessage"></param>
        /// <returns></returns>
        public static object UpdateParticipantResolver(string url, int id, string strMetaData, string strName, int oStatus, out string strMessage)
        {
            // Returns true on success, false when validation fails, or an HttpStatusCodeResult
            // when the web application is not found; exceptions from the data layer are not caught
            // here and reach the caller.
            trace_logger.Entering();
            object bRetVal = false;
            strMessage = string.Empty;
            SPWebApplication oWebApp = SharePointClient.GetWebApplication(url);

            if (oWebApp != null)
            {
                WFServerConfiguration objServerConfiguration = new WFServerConfiguration(oWebApp.Id.ToString());
                // Only the metadata is checked against the participant resolver XSD; the name is
                // not checked for duplicates.
                if (!ValidateExistingEntry(objServerConfiguration, strMetaData, WFServerConfigurationTypes.ParticipantResolver, out strMessage))
                {
                    logger.Info("Validation failed. Validation Message: {0}", strMessage);
                    return false;
                }
                // The incoming int is cast straight to the status enum, so it must match a
                // WFServerConfigurationStatusTypes value for the stored status to mean anything.
                objServerConfiguration.UpdateParticipantResolver(id, strMetaData, strName, (WFServerConfigurationStatusTypes)oStatus);
                bRetVal = true;
            }
            else
            {
                bRetVal = new HttpStatusCodeResult(HttpStatusCode.BadRequest, Resources.Resource.WFAdminWeb_Models_SharepointClient_WebAppNotFound);
            }
            trace_logger.Exiting();
            return bRetVal;
        }

        #endregion

        #region InfoPath Controls
        /// <summary>
        /// Export all infopath controls
        /// </summary>
        /// <param name="Server"></param>
        /// <param name="NameFilter"></param>
        /// <param name="DescriptionFilter"></param>
        /// <returns></returns>
        public static object ExportControls(string server, string namefilter, string descriptionfilter)
        {
            // Builds CSV text from the form control table, optionally filtered; the result stays
            // "No data found." when no rows match, or becomes an HttpStatusCodeResult when the web
            // application is not found.
            trace_logger.Entering();
            object strResult = "No data found.";

            SPWebApplication oWebApp = SharePointClient.GetWebApplication(server);
            if (oWebApp != null)
            {
                WFServerConfiguration objServerConfiguration = new WFServerConfiguration(oWebApp.Id.ToString());
                DataTable oTable = objServerConfiguration.GetAllInfoPathControls();
                string strFilter = string.Empty;
                DataRow[] dr;

                // Doubling single quotes keeps a quote inside the value from closing the DataTable
                // expression literal; for example "a'b" becomes Name Like '%a''b%'.
                if (!string.IsNullOrEmpty(namefilter)) strFilter += "Name Like '%" + namefilter.Replace("'", "''") + "%'";
                if (!string.IsNullOrEmpty(descriptionfilter))
                {
                    // Joins the two conditions with "and" only when a name condition already
                    // exists, so the expression is valid when either filter is given alone.
                    // Example: name "x" and description "y" give "Name Like '%x%' and MetaData
                    // Like '%y%'".
                    if (string.IsNullOrEmpty(strFilter))
                    {
                        strFilter += "MetaData Like '%" + descriptionfilter.Replace("'", "''") + "%'";
                    }
                    else
                    {
                        strFilter += " and MetaData Like '%" + descriptionfilter.Replace("'", "''") + "%'";
                    }
                }

                if (!string.IsNullOrEmpty(strFilter))
                {
                    // DataTable.Select evaluates the expression itself, so matching follows the
                    // table's CaseSensitive setting rather than the explicit lower-casing used in
                    // GetAllInfoPathControls.
                    dr = oTable.Select(strFilter);
                    if (dr != null && dr.Length > 0)
                        oTable = dr.CopyToDataTable();
                    else
                        oTable = null; //Null because no records found.
                }

                if (oTable != null)
                {
                    // Maps the table's Name and MetaData column names to the labels NAME and
                    // DEFINITION for the CSV output.
                    Dictionary<string, string> colsNameMap = new Dictionary<string, string>();
                    colsNameMap.Add("Name", "NAME");
                    colsNameMap.Add("MetaData", "DEFINITION");
                    strResult = oTable.ToCSV(colsNameMap);
                }
            }
            else
            {
                strResult = new HttpStatusCodeResult(HttpStatusCode.BadRequest, Resources.Resource.WFAdminWeb_Models_SharepointClient_WebAppNotFound);
            }

            trace_logger.Exiting();
            return strResult;
        }

        /// <summary>
        /// Get all infopath controls
        /// </summary>
        /// <param name="url"></param>
        /// <returns></returns>
        public static object GetAllInfoPathControls(string url, int pagesize, int pagenumber, string namefilter, string descfilter, string ordersort)
        {
            // Same filtering, sorting and paging as GetAllParticipantResolvers, but for form
            // controls and with the result list named controls. Note the parameter order here is
            // pagesize then pagenumber, the reverse of the participant resolver method.
            trace_logger.Entering();
            object oData = null;
            DataTable oTable = null;
            SPWebApplication oWebApp = SharePointClient.GetWebApplication(url);
            if (oWebApp != null)
            {
                // For example ordersort "ASC" gives "Name ASC"; the sort always begins with the
                // Name column.
                ordersort = "Name " + (ordersort == null ? string.Empty : ordersort);
                WFServerConfiguration objServerConfiguration = new WFServerConfiguration(oWebApp.Id.ToString());
                oTable = objServerConfiguration.GetAllInfoPathControls();

                namefilter = namefilter == null ? string.Empty : namefilter;
                descfilter = descfilter == null ? string.Empty : descfilter;

                if (!string.IsNullOrEmpty(namefilter.Trim()))
                {
                    namefilter = namefilter.Trim().ToLower();
                    // Case-insensitive substring match on Name; a non-empty filter that matches
                    // nothing sets the table to null, which skips the description filter.
                    var query = oTable.AsEnumerable().Where(row => row.Field<String>("Name").ToLower().Contains(namefilter));
                    if (query.Count() > 0)
                    {
                        oTable = query.CopyToDataTable<DataRow>();
                    }
                    else
                    {
                        oTable = null;
                    }
                }

                if (!string.IsNullOrEmpty(descfilter.Trim()) && oTable != null)
                {
                    descfilter = descfilter.Trim().ToLower();
                    // Applied to the rows left by the name filter, so a row must match both
                    // filters to stay.
                    var query = oTable.AsEnumerable().Where(row => row.Field<String>("MetaData").ToLower().Contains(descfilter));
                    if (query.Count() > 0)
                    {
                        oTable = query.CopyToDataTable<DataRow>();
                    }
                    else
                    {
                        oTable = null;
                    }
                }

                if ((oTable != null) && (oTable.Rows.Count > 0))
                {
                    int pagecount = 0;
                    // Sorting and copying back with ToTable puts the rows in order before paging.
                    oTable.DefaultView.Sort = ordersort;
                    oTable = oTable.DefaultView.ToTable();

                    // Rounds up; 40 rows with pagesize 20 give 40 % 20 = 0, so exactly 2 pages.
                    // pagesize must be greater than zero.
                    if ((oTable.Rows.Count % pagesize) == 0)
                    {
                        pagecount = (oTable.Rows.Count / pagesize);
                    }
                    else
                    {
                        pagecount = (oTable.Rows.Count / pagesize) + 1;
                    }

                    var query = from control in oTable.AsEnumerable()
                                select new
                                {
                                    Id = control["Id"],
                                    Guid = control["Guid"],
                                    Name = control["Name"],
                                    MetaData = control["MetaData"],
                                    Status = control["Status"],
                                    Type = control["Type"]
                                };

                    // With pagesize 20 and pagenumber 2, rows 21 to 40 are taken; a page past the
                    // end gives an empty sequence.
                    var controls = query.Skip((pagenumber - 1) * pagesize).Take(pagesize);

                    var o_response = new { pages = pagecount, count = oTable.Rows.Count, controls = controls };

                    oData = o_response;                    
                }
                else
                {
                    // controls is null when a filter matched nothing, or the empty table when
                    // there were no rows at all.
                    var o_response = new { pages = 0, count = 0, controls = oTable };
                    oData = o_response;
                }
            }
            else
            {
                oData = new HttpStatusCodeResult(HttpStatusCode.BadRequest, Resources.Resource.WFAdminWeb_Models_SharepointClient_WebAppNotFound);
            }
            trace_logger.Exiting();
            return oData;
        }

        /// <summary>
        /// Get a particular infopath control
        /// </summary>
        /// <param name="url"></param>
        /// <returns></returns>
        public static object GetInfoPathControl(string url, string name)
        {
            // Looks up form controls by name and returns a deferred, Name-ordered projection with
            // the same six columns as the list method.
            trace_logger.Entering();
            object oData = null;
            SPWebApplication oWebApp = SharePointClient.GetWebApplication(url);
            if (oWebApp != null)
            {
                WFServerConfiguration objServerConfiguration = new WFServerConfiguration(oWebApp.Id.ToString());
                var query = from control in objServerConfiguration.GetInfoPathControl(name).AsEnumerable().OrderBy(control => control["Name"])
                            select new
                            {
                                Id = control["Id"],
                                Guid = control["Guid"],
                                Name = control["Name"],
                                MetaData = control["MetaData"],
                                Status = control["Status"],
                                Type = control["Type"]
                            };
                oData = query;
            }
            else
            {
                oData = new HttpStatusCodeResult(HttpStatusCode.BadRequest, Resources.Resource.WFAdminWeb_Models_SharepointClient_WebAppNotFound);
            }
            trace_logger.Exiting();
            return oData;
        }

        /// <summary>
        /// Add a new infopath control.
        /// </summary>
        /// <param name="url"></param>
        /// <param name="metadata"></param>
        /// <param name="name"></param>
        /// <param name="strMessage"></param>
        /// <returns></returns>
        public static object AddInfoPathControl(string url, string metadata, string name, out string strMessage)
        {
            // Returns true after insertion, false when the name already exists or the metadata
            // fails the form control XSD, or an HttpStatusCodeResult when the web application is
            // not found; strMessage carries the validation text.
            trace_logger.Entering();
            object bRetVal = false;
            strMessage = string.Empty;
            
            SPWebApplication oWebApp = SharePointClient.GetWebApplication(url);
            if (oWebApp != null)
            {
                WFServerConfiguration objServerConfiguration = new WFServerConfiguration(oWebApp.Id.ToString());
                if (!ValidateNewEntry(objServerConfiguration, name, metadata, WFServerConfigurationTypes.InfoPathControl, out strMessage))
                {
                    logger.Info("Validation failed. Validation Message: {0}", strMessage);
                    return false;
                }
                // Runs only after validation passed; exceptions from the insert are not caught
                // here.
                objServerConfiguration.InsertInfoPathControl(metadata, name);
                bRetVal = true;
            }
            else
            {
                bRetVal = new HttpStatusCodeResult(HttpStatusCode.BadRequest, Resources.Resource.WFAdminWeb_Models_SharepointClient_WebAppNotFound);
            }

            trace_logger.Exiting();
            return bRetVal;
        }

        /// <summary>
        /// Update a particular infopath control
        /// </summary>
        /// <param name="url"></param>
        /// <param name="id"></param>
        /// <param name="strMetaData"></param>
        /// <param name="strName"></param>
        /// <param name="oStatus"></param>
        /// <param name="strMessage"></param>
        /// <returns></returns>
        public static object UpdateInfoPathControl(string url, int id, string strMetaData, string strName, int oStatus, out string strMessage)
        {
            // Validates the metadata against the form control XSD and then updates the row with
            // the given id and the status cast from oStatus; the name is not checked for
            // duplicates.
            trace_logger.Entering();
            object bRetVal = false;
            strMessage = string.Empty;

            SPWebApplication oWebApp = SharePointClient.GetWebApplication(url);
            if (oWebApp != null)
            {
                WFServerConfiguration objServerConfiguration = new WFServerConfiguration(oWebApp.Id.ToString());
                if (!ValidateExistingEntry(objServerConfiguration, strMetaData, WFServerConfigurationTypes.InfoPathControl, out strMessage))
                {
                    logger.Info("Validation failed. Validation Message: {0}", strMessage);
                    return false;
                }
                objServerConfiguration.UpdateInfoPathControl(id, strMetaData, strName, (WFServerConfigurationStatusTypes)oStatus);
                bRetVal = true;
            }
            else
            {
                bRetVal = new HttpStatusCodeResult(HttpStatusCode.BadRequest, Resources.Resource.WFAdminWeb_Models_SharepointClient_WebAppNotFound);
            }
            trace_logger.Exiting();
            return bRetVal;
        }

        /// <summary>
        /// Deletes the form control and then returns the refreshed page built by
        /// GetAllInfoPathControls with the same paging, filter and sort arguments, so the client
        /// can redraw its list in one round trip.
        /// </summary>
        public static object DeleteInfoPathControl(string url, int id, int pagesize, int pagenumber, string namefilter, string descfilter, string ordersort)
        {
            trace_logger.Entering();
            object oData = null;
            SPWebApplication oWebApp = SharePointClient.GetWebApplication(url);
            if (oWebApp != null)
            {
                WFServerConfiguration objServerConfiguration = new WFServerConfiguration(oWebApp.Id.ToString());
                objServerConfiguration.DeleteInfoPathControl(id);
                // Runs after the delete so the returned page no longer contains the removed row;
                // if it was the only row on the last page, pagenumber may now exceed the page
                // count and that page comes back empty.
                oData = GetAllInfoPathControls(url, pagesize, pagenumber, namefilter, descfilter, ordersort);
            }
            else
            {
                oData = new HttpStatusCodeResult(HttpStatusCode.BadRequest, Resources.Resource.WFAdminWeb_Models_SharepointClient_WebAppNotFound);
            }
            trace_logger.Exiting();
            return oData;
        }
        #endregion        

        #region Private Methods
        /// <summary>
        /// This funciton checks if the record already exists in either of
        /// participant resolvers or plugins or infopath control tables.
        /// </summary>
        /// <param name="objServerConfiguration"></param>
        /// <param name="strName"></param>
        /// <param name="oType"></param>
        /// <param name="strMessage"></param>
        /// <returns></returns>
        static bool ConfigurationAlreadyExists(WFServerConfiguration objServerConfiguration, string strName, WFServerConfigurationTypes oType, out string strMessage)
        {
            // Looks up existing rows by name in the store for the given type and returns true with
            // a message when any are found.
            trace_logger.Entering();
            strMessage = string.Empty;
            DataTable dt = null;
            string strType = string.Empty;
            // Only the three listed types are looked up; any other value leaves dt null, so the
            // method reports that no entry exists.
            switch (oType)
            {
                case WFServerConfigurationTypes.Plugin:
                    dt = objServerConfiguration.GetPlugin(strName);
                    // The trailing space lets the type, name and suffix join into a sentence, for
                    // example "Plugin Mailer already exists.".
                    strType = "Plugin ";
                    break;
                case WFServerConfigurationTypes.ParticipantResolver:
                    dt = objServerConfiguration.GetParticipantResolver(strName);
                    strType = "Participant Resolver ";
                    break;
                case WFServerConfigurationTypes.InfoPathControl:
                    dt = objServerConfiguration.GetInfoPathControl(strName);
                    strType = "Form Control ";
                    break;
            }

            if ((dt != null) && (dt.Rows.Count > 0))
            {
                strMessage = strType + strName + " already exists.";
                return true;
            }
            trace_logger.Exiting();
            return false;
        }

        /// <summary>
        /// This function gets the XSD from database and returns it.
        /// </summary>
        /// <param name="dtConfigurationType"></param>
        /// <param name="oType"></param>
        /// <returns></returns>
        static string GetCurrentXsd(DataTable dtConfigurationType, WFServerConfigurationTypes oType)
        {
            // Reads the XSD text for a configuration type from the types table, or returns an
            // empty string when no row has that type's Id.
            trace_logger.Entering();
            // Rows.Find needs a primary key on the table; GetServerConfigurationTypes sets it to
            // the Id column, and the enum value is used as that Id.
            DataRow dr = dtConfigurationType.Rows.Find((int)oType);
            if ((dr != null) && (dr["ValidateSchema"] != null))
            {
                string strXsd = dr["ValidateSchema"].ToString();
                logger.Debug("Xsd found: {0}", strXsd);
                return strXsd;
            }
            else
            {
                logger.Info("No xsd found for type: {0}", oType.ToString());
            }
            trace_logger.Exiting();
            // An empty string makes XmlSchema.Read fail in ValidateXSD, so a type with no schema
            // row fails validation rather than passing unchecked.
            return string.Empty;
        }

        /// <summary>
        /// This function returns all configuration types
        /// like participant resolver, plugin, infopath control etc.
        /// </summary>
        /// <param name="objServerConfiguration"></param>
        /// <returns></returns>
        static DataTable GetServerConfigurationTypes(WFServerConfiguration objServerConfiguration)
        {
            // Returns the configuration types table, reading it from the store once and then
            // serving it from the cache under the key "ConfigurationType"; on an exception the
            // error is logged and null may be returned.
            trace_logger.Entering();
            DataTable dtConfigTypes = null;
            try
            {
                object o = CacheManager.Get("ConfigurationType");
                if (o != null)
                {
                    // The as cast gives null if the cached value is not a DataTable, which sends
                    // execution to the reload below.
                    dtConfigTypes = o as DataTable;
                }
                if (dtConfigTypes == null)
                {
                    dtConfigTypes = objServerConfiguration.GetServerConfigurationTypes();
                    // Setting the primary key here is what lets GetCurrentXsd find a type by Id
                    // with Rows.Find.
                    dtConfigTypes.PrimaryKey = new DataColumn[] { dtConfigTypes.Columns["Id"] };
                    // This row filter affects only DefaultView; Rows.Find in GetCurrentXsd
                    // searches all rows, so the row with Id 2 can still be found there.
                    dtConfigTypes.DefaultView.RowFilter = "Id <> 2";
                    // The cache key does not include the web application, so the table loaded
                    // first is reused for any WFServerConfiguration passed in afterwards.
                    CacheManager.Insert("ConfigurationType", dtConfigTypes);
                }
            }
            catch (Exception e)
            {
                logger.Error("Exception occured: {0}", e.Message);
            }
            trace_logger.Exiting();
            return dtConfigTypes;
        }

        /// <summary>
        /// This function validates xml against an XSD.
        /// </summary>
        /// <param name="strXml"></param>
        /// <param name="strXSD"></param>
        /// <param name="strMessage"></param>
        /// <returns></returns>
        static bool ValidateXSD(string strXml, string strXSD, out string strMessage)
        {
            // Returns true when the XML parses and validates against the supplied schema, and
            // false with a fixed message on any exception, whether from parsing the XML, parsing
            // the XSD or a schema violation.
            trace_logger.Entering();
            strMessage = string.Empty;
            Boolean bVerify = true;
            XmlTextReader xmlXml = null;
            XmlTextReader xmlXSD = null;
            try
            {
                xmlXml = new XmlTextReader(new StringReader(strXml));
                // A null resolver stops the reader from loading external resources such as DTDs or
                // referenced entities while parsing the metadata.
                xmlXml.XmlResolver = null;
                xmlXSD = new XmlTextReader(new StringReader(strXSD));
                // Same for the schema reader, so includes or imports in the XSD are not fetched
                // from outside.
                xmlXSD.XmlResolver = null;
                // add schema
                XmlSchema schema = XmlSchema.Read(xmlXSD, null);
                // collection to be used for validation, validate
                using (var schemaXsd = new XmlValidatingReader(xmlXml))
                {
                    // Without a ValidationEventHandler, schema violations are raised as exceptions
                    // during Read, which the catch below turns into a false result. Reading to the
                    // end is what drives validation over the whole document.
                    schemaXsd.XmlResolver = null;
                    { schemaXsd.Schemas.Add(schema); while (schemaXsd.Read()) { } };
                }
            }
            catch
            {
                // The message is the same for every failure; the exception detail is not logged or
                // returned.
                strMessage = "The configuration xml is not correct.";
                bVerify = false;
            }
            trace_logger.Exiting();
            return bVerify;
        }

        /// <summary>
        /// This function validates a record based on the above functions and calls them accordingly.
        /// </summary>
        /// <param name="oWFServerConfiguration"></param>
        /// <param name="strName"></param>
        /// <param name="strXml"></param>
        /// <param name="oServerConfigurationType"></param>
        /// <param name="strMessage"></param>
        /// <returns></returns>
        static bool ValidateNewEntry(WFServerConfiguration oWFServerConfiguration, string strName, string strXml, WFServerConfigurationTypes oServerConfigurationType, out string strMessage)
        {
            // Runs the duplicate-name check, then loads the configuration types and validates the
            // XML against the type's XSD, stopping at the first failure with its message in
            // strMessage.
            trace_logger.Entering();
            string strCurrentXsdSchema = string.Empty;
            DataTable dt = null;
            strMessage = string.Empty;

            // The duplicate check comes first because it needs no schema; when it succeeds,
            // strMessage holds the "already exists" text.
            if (ConfigurationAlreadyExists(oWFServerConfiguration, strName, oServerConfigurationType, out strMessage)) { return false; }
            dt = GetServerConfigurationTypes(oWFServerConfiguration);
            strCurrentXsdSchema = GetCurrentXsd(dt, oServerConfigurationType);
            // ValidateXSD overwrites strMessage, so on success it is left empty and on failure it
            // holds the XML error message.
            if (!ValidateXSD(strXml, strCurrentXsdSchema, out strMessage)) { return false; }
            trace_logger.Exiting();
            return true;
        }

        /// <summary>
        /// This function is similar to the above one, it just doesn't
        /// check if the record already exists in any of the tables.
        /// For such cases, like update, the record already exists.
        /// So checking it would give an error.
        /// </summary>
        /// <param name="oWFServerConfiguration"></param>
        /// <param name="strXml"></param>
        /// <param name="oServerConfigurationType"></param>
        /// <param name="strMessage"></param>
        /// <returns></returns>
        static bool ValidateExistingEntry(WFServerConfiguration oWFServerConfiguration, string strXml, WFServerConfigurationTypes oServerConfigurationType, out string strMessage)
        {
            // Same as ValidateNewEntry without the duplicate-name check: loads the cached types
            // table, picks the XSD for the type and validates the XML against it.
            trace_logger.Entering();
            string strCurrentXsdSchema = string.Empty;
            DataTable dt = null;
            strMessage = string.Empty;

            dt = GetServerConfigurationTypes(oWFServerConfiguration);
            strCurrentXsdSchema = GetCurrentXsd(dt, oServerConfigurationType);
            // A type with no XSD row gets an empty schema here, which makes this check fail.
            if (!ValidateXSD(strXml, strCurrentXsdSchema, out strMessage)) { return false; }
            trace_logger.Exiting();
            return true;
        }
        #endregion
    }
}
