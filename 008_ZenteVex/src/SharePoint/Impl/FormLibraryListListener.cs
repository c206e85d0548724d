/*
 * Keeps a SQL table, SVSPListItem, in step with items of lists that SVCoreUtility.IsFormExList
 * accepts, by handling the item added, updated and deleted events. Each handler turns off event
 * firing and calls ManageCache with an operation name. ManageCache loads the web's configuration,
 * takes a connection from the workflow context and dispatches to the add, update or delete
 * routine. Rows are keyed by a reference ID made of the list GUID, a semicolon and the item ID,
 * and the add path writes one row per user name. Every routine ends by refreshing list-wide times
 * through UpdateList, and all SQL goes through ExecuteSQL, which logs failures and carries on.
 */
using System;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Utilities;
using System.Collections;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Globalization;
using System.Runtime.InteropServices;

using ZenteVex.Core;
using ZenteVex.SVCore;
using ZenteVex.Form;
using ZenteVex.Model;
using ZenteVex.NameGen;
using ZenteVex.WorkFlow;


namespace ZenteVex.SharePoint.Impl
{
    public class FormLibraryListListener : SPItemEventReceiver, IListEventSink
    {
        /// <summary>
        /// The plain logger carries info, debug and warning messages, while the Trace-prefixed
        /// logger records only method entry and exit under a separate name.
        /// </summary>
        private static SVLogger logger = SVLogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType.ToString());
        private static SVLogger trace_logger = SVLogManager.GetLogger("Trace." + System.Reflection.MethodBase.GetCurrentMethod().DeclaringType.ToString());

        public FormLibraryListListener() : base()
        {
            trace_logger.Entering();
            trace_logger.Exiting();
        }

        public override void ItemUpdated(SPItemEventProperties properties)
        {
            trace_logger.Entering();
            base.ItemUpdated(properties);
            // Event firing is switched off around the cache work so that nothing this receiver
            // does to the item raises further item events; it is switched back on in a finally
            // block, so an exception in between does not leave it off.
            DisableEvents();
            try
            {
                ManageCache("update", properties.WebUrl, GetList(properties), properties.ListItem, "");
            }
            finally
            {
                EnableEvents();
            }
            trace_logger.Exiting();
        }

        public override void ItemAdded(SPItemEventProperties properties)
        {
            trace_logger.Entering();
            base.ItemAdded(properties);
            DisableEvents();
            try
            {
                ManageCache("add", properties.WebUrl, GetList(properties), properties.ListItem, "");
            }
            finally
            {
                EnableEvents();
            }
            trace_logger.Exiting();
        }

        public override void ItemDeleted(SPItemEventProperties properties)
        {
            trace_logger.Entering();
            base.ItemDeleted(properties);
            DisableEvents();
            // The rows to delete are found only by this string, built from the event's ListId and
            // ListItemId in the same form the add path writes: for list ID g and item 7 it is
            // "g;7".
            string referenceID = properties.ListId.ToString() + ";" + properties.ListItemId;
            try
            {
                ManageCache("delete", properties.WebUrl, GetList(properties), properties.ListItem, referenceID);
            }
            finally
            {
                EnableEvents();
            }
            trace_logger.Exiting();
        }

        private SPList GetList(SPItemEventProperties properties)
        {
            trace_logger.Entering();
            SPList returnList = null;
            returnList = properties.List;
            trace_logger.Exiting();
            return returnList;
        }

        private void DisableEvents()
        {
            trace_logger.Entering();
            EventFiringEnabled = false;
            trace_logger.Exiting();
        }

        private void EnableEvents()
        {
            trace_logger.Entering();
            EventFiringEnabled = true;
            trace_logger.Exiting();
        }

        /// <summary>
        /// Tests only the ViewListItems bit of the user's effective permissions on this item, so a
        /// user holding every other right but not that one gets false.
        /// </summary>
        private bool UserHasPermissionToView(String theUserName, SPListItem theListItem)
        {
            trace_logger.Entering();
            bool returnPermissionToView = false;
            SPBasePermissions thePermissions = theListItem.GetUserEffectivePermissions(theUserName);
            if ((thePermissions & SPBasePermissions.ViewListItems) != 0)
                returnPermissionToView = true;
            trace_logger.Exiting();
            return returnPermissionToView;
        }

        /// <summary>
        /// Nothing happens unless the list is accepted by IsFormExList. The SQL connection is taken
        /// inside a database impersonation scope, and the chosen routine then runs on it after that
        /// scope has closed. An operation string other than update, add or delete runs no SQL.
        /// </summary>
        private void ManageCache(String theOperation, String theWebURL, SPList theList, SPListItem theListItem, String theReferenceID)
        {
            trace_logger.Entering();
            if (SVCoreUtility.IsFormExList(theList))
            {
                logger.Info("FormEx List");

                // Dates written into SQL text use en-US formatting, so the text does not vary with
                // the server's current culture.
                CultureInfo ci = new CultureInfo("en-US");

                if (logger.IsDebugEnabled)
                {
                    logger.Debug("WebURL: {0}", theWebURL);
                }

                SVConfigurationContext theConfigContext = new SVConfigurationContext(theWebURL);
                IConfigurationFactory cf = (IConfigurationFactory) InstanceFactory.GetInstance().GetClassInstance(typeof(IConfigurationFactory));
                cf.GetConfiguration(theConfigContext);

                using (ContextWrapper wrapper = SVUtility.GetContextWrapper(theConfigContext))
                {
                    logger.Info("ContextWrapped");
                    WFContext context = wrapper.GetContext();

                    SqlConnection dbconn = null;
                    using (SVCoreUtility.GetDatabaseImpersonator(GlobalConfigurationFactory.GetInstance().GetGlobalConfiguration()))
                    {
                        logger.Info("DBImpersonated");
                        dbconn = context.getConn();
                    }

                    switch (theOperation)
                    {
                        case "update":
                            UpdateListItem(theList, theListItem, dbconn, ci);
                            break;
                        case "add":
                            AddListItems(theList, theListItem, dbconn, ci);
                            break;
                        case "delete":
                            DeleteListItem(theList, theReferenceID, dbconn, ci);
                            break;
                    }
                }
            }
            trace_logger.Exiting();
        }

        /// <summary>
        /// Stamps every ready row of the list with the list's LastItemModifiedDate and the current
        /// local time, so after any item change all of a list's rows carry the same times; each of
        /// the three routines calls this last.
        /// </summary>
        private void UpdateList(SPList theList, SqlConnection dbconn, CultureInfo ci)
        {
            trace_logger.Entering();
            DateTime theTimeStamp = DateTime.Now;
            String sql = "UPDATE SVSPListItem SET";
            sql += " ListModifedTime=" + sq(theList.LastItemModifiedDate.ToString(ci));
            sql += ",TimeStamp=" + sq(theTimeStamp.ToString(ci));
            sql += " WHERE ListID=" + sq(theList.ID.ToString());
            sql += " AND ReadyForUse=1";

            if (logger.IsDebugEnabled)
            {
                logger.Debug("sql: {0}", sql);
            }

            ExecuteSQL(sql, dbconn);
            trace_logger.Exiting();
        }

        /// <summary>
        /// Rebuilds one item's rows. It reads the distinct CreatedBy names on the list's ready
        /// rows, deletes every row with this item's reference ID, then inserts a row for each name
        /// whose holder can view the item. Because the read comes before the delete, names found
        /// only on this item's old rows still count. If the list has no ready rows, or the read
        /// fails, no rows are written. Example: rows exist for alice and bob, only alice can view
        /// the item, so only alice gets a row.
        /// </summary>
        private void AddListItems(SPList theList, SPListItem theListItem, SqlConnection dbconn, CultureInfo ci)
        {
            trace_logger.Entering();

            // Create a unique array of users.
            ArrayList users = new ArrayList();
            String sql = "SELECT DISTINCT CreatedBy FROM SVSPListItem";
            sql += " WHERE ListID=" + sq(theList.ID.ToString());
            sql += " AND ReadyForUse=1";

            if (logger.IsDebugEnabled)
            {
                logger.Debug("sql: {0}", sql);
            }

            try
            {
                SqlCommand cmd = new SqlCommand(sql, dbconn);
                SqlDataReader rdr = cmd.ExecuteReader(System.Data.CommandBehavior.Default);

                while (rdr.Read())
                {
                    String createdBy = rdr["CreatedBy"].ToString();
                    users.Add(createdBy);
                }

                rdr.Close();
            }
            catch (Exception ex)
            {
                logger.Warn("Exception thrown (continuing): {0}", ex.ToString());
            }

            String theReferenceID = theList.ID.ToString() + ";" + theListItem.ID;
            sql = "DELETE SVSPListItem";
            sql += " WHERE ReferenceID=" + sq(theReferenceID);

            if (logger.IsDebugEnabled)
            {
                logger.Debug("sql: {0}", sql);
            }

            ExecuteSQL(sql, dbconn);

            foreach (String user in users)
            {
                if (UserHasPermissionToView(user, theListItem))
                    AddListItem(theList, theListItem, user, dbconn, ci);
            }
            UpdateList(theList, dbconn, ci);
            trace_logger.Exiting();
        }

        /// <summary>
        /// Writes one ready row for the item and user name. List name, title, description and user
        /// name go in as parameters, while IDs, version and dates are placed in the text.
        /// CreationDate and TimeStamp both get the item's Created value, and UpdateList then
        /// overwrites TimeStamp with the current time.
        /// </summary>
        private void AddListItem(SPList theList, SPListItem theListItem, String CreatedBy, SqlConnection dbconn, CultureInfo ci)
        {
            trace_logger.Entering();
            Guid theListID = theList.ID;
            String theReferenceID = theListID.ToString() + ";" + theListItem.ID;
            String theTitle = SVCoreUtility.GetListItemValueString(theListItem, "Title");
            String theDescription = (String)theListItem["SVDescription"];
            Int32 theVersion = 0;
            DateTime theCreateDate = (DateTime)theListItem["Created"];

            try
            {
                // A missing or non-integer SVVersion makes the cast throw, and the version is
                // stored as 0.
                theVersion = (int)theListItem["SVVersion"];
            }
            catch (Exception)
            {
                theVersion = 0;
            }
            String sql = "INSERT SVSPListItem(ListModifedTime, ListID, ListName, ReferenceID, Title, SVVersion, SVDescription, CreationDate, CreatedBy, TimeStamp, ReadyForUse, WebAppGUID, SiteGUID, WebGUID) VALUES";
            sql += "(" + sq(theList.LastItemModifiedDate.ToString(ci));
            sql += "," + sq(theList.ID.ToString());
            sql += ",@ListName";
            sql += "," + sq(theReferenceID);
            sql += ",@Title";
            sql += "," + theVersion;
            sql += ",@SVDescription";
            sql += "," + sq(theCreateDate.ToString(ci));
            sql += ",@CreatedBy";
            sql += "," + sq(theCreateDate.ToString(ci));
            sql += ",1";
            sql += "," + sq(theList.ParentWeb.Site.WebApplication.Id.ToString());
            sql += "," + sq(theList.ParentWeb.Site.ID.ToString());
            sql += "," + sq(theList.ParentWeb.ID.ToString());
            sql += ")";

            if (logger.IsDebugEnabled)
            {
                logger.Debug("sql: {0}", sql);
            }

            ExecuteSQL(sql, dbconn,
                CreateParameter("@ListName", theList.Title),
                CreateParameter("@Title", theTitle),
                CreateParameter("@SVDescription", theDescription),
                CreateParameter("@CreatedBy", CreatedBy));
            trace_logger.Exiting();
        }

        /// <summary>
        /// Sets title, version and description on every row with this item's reference ID,
        /// whichever user each row names. No rows are added or removed here, so which users have
        /// rows stays as the add path left it.
        /// </summary>
        private void UpdateListItem(SPList theList, SPListItem theListItem, SqlConnection dbconn, CultureInfo ci)
        {
            trace_logger.Entering();
            String theTitle = SVCoreUtility.GetListItemValueString(theListItem, "Title");
            String theDescription = (String)theListItem["SVDescription"];
            Int32 theVersion = 0;
            try
            {
                theVersion = (int)theListItem["SVVersion"];
            }
            catch (Exception)
            {
                theVersion = 0;
            }

            String sql = "UPDATE SVSPListItem SET";
            sql += " Title=@Title";
            sql += ",SVVersion=" + theVersion;
            sql += ",SVDescription=@SVDescription";
            sql += " WHERE ReferenceID=" + sq(theList.ID.ToString() + ";" + theListItem.ID);

            if (logger.IsDebugEnabled)
            {
                logger.Debug("sql: {0}", sql);
            }

            ExecuteSQL(sql, dbconn,
                CreateParameter("@Title", theTitle),
                CreateParameter("@SVDescription", theDescription));

            UpdateList(theList, dbconn, ci);
            trace_logger.Exiting();
        }

        /// <summary>
        /// Removes all rows for the reference ID, for every user, then refreshes the list's
        /// remaining rows through UpdateList.
        /// </summary>
        private void DeleteListItem(SPList theList, String theReferenceID, SqlConnection dbconn, CultureInfo ci)
        {
            trace_logger.Entering();

            String sql = "DELETE SVSPListItem";
            sql += " WHERE ReferenceID=" + sq(theReferenceID);

            ExecuteSQL(sql, dbconn);

            UpdateList(theList, dbconn, ci);
            trace_logger.Exiting();
        }

        /// <summary>
        /// Runs a non-query on the shared connection with any given parameters. An exception is
        /// logged as a warning and not passed on, so callers go on to their next step, such as
        /// UpdateList, even after a failed statement.
        /// </summary>
        private void ExecuteSQL(String sql, SqlConnection dbconn, params SqlParameter[] parameters)
        {
            trace_logger.Entering();
            if (logger.IsDebugEnabled)
            {
                logger.Debug("sql: {0}", sql);
            }
            try
            {
                SqlCommand cmd = new SqlCommand(sql, dbconn);
                cmd.Parameters.AddRange(parameters);
                cmd.ExecuteNonQuery();
                cmd.Dispose();
            }
            catch (Exception e)
            {
                logger.Warn("Exception thrown (continuing): {0}", e.ToString());
            }
            trace_logger.Exiting();
        }

        private SqlParameter CreateParameter(String theName, String theValue)
        {
            // A null value is sent as an empty string, so a missing title or description is stored
            // as ''.
            return new SqlParameter(theName, theValue ?? String.Empty);
        }

        private String sq(String s)
        {
            return "'" + s + "'";
        }

        public void OnEvent(SPListEvent listEvent)
        {
            trace_logger.Entering();
            try
            {
                switch (listEvent.Type)
                {
                }
            }
            catch (System.Exception ex)
            {
                logger.Error("Exception thrown: {0}", ex.ToString());
                throw ex;
            }
            trace_logger.Exiting();
        }
    }
}
