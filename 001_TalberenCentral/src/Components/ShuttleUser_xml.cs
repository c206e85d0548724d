/*
 * Keeps one user's last logon details and a list of the site URLs they have used, in an XML file
 * under the roaming application-data folder. The constructor picks a subfolder from the license's
 * product group, writes an initial file if none exists, and then loads the last-logon row into the
 * four properties. Save always starts again from the file on disk. It reads the file into a new
 * DataSet, merges the current field values into the LastLogon and SiteListItem tables, and writes
 * the whole set back with its schema. The shared DataSet and table fields are replaced on every
 * Save and Load. GetShuttleUserWithDomainName and GetSiteUrlList hand out the tables from
 * whichever call ran last.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Windows.Forms;
using System.IO;
using System.Reflection;
using log4net;

namespace  Talberen.Central.Components
{
    public class ShuttleUser_xml
    {
        /// <summary>
        /// Name of the DataSet. It becomes the root element of the XML file.
        /// </summary>
        private const string McstrDataSetName = "eShuttleLogon";
        /// <summary>
        /// Rebuilt by both Save and Load. GetSiteUrlList reads whichever instance was built last.
        /// </summary>
        private DataSet mdseteShuttleLogon;

        private const string McstrdtblLastLogon = "LastLogon";
        /// <summary>
        /// Holds at most one row, the most recent logon, written by SaveLastLogon and read by Load.
        /// </summary>
        private DataTable mdtblLastLogon;

        private const string McstrdtblSiteListItems = "SiteListItem";
        /// <summary>
        /// One row per distinct site URL passed in by AddShuttleUser.
        /// </summary>
        private DataTable mdtblSiteListItems;
        /// <summary>
        /// Starts as the folder path and ends as the full file path once the constructor has
        /// finished building it.
        /// </summary>
        private string mstrFileName = string.Empty;
        private static readonly ILog objLog = LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);
        
        private string _windowUserName = string.Empty;
        private string _spSiteUrl = string.Empty;
        private string _spUserName = string.Empty;
        /// <summary>
        /// Stored in the file as an Int32 column (see ColumnTypes) and cast back to the enum in
        /// Load.
        /// </summary>
        private WebProxy.EnuCredentialsType _credentialsType;

        #region structure Columns and Column Index
        //Part of a strategy for reducing maintenance- allows us to define 
        //a column once for use repeatedly throughout the app
        //Common to save programming errors


        //Using strings to define columns and column types
        private struct ColumnTypes
        {
            /// <summary>
            /// Type names are resolved with Type.GetType in AddColumn, so each one must be a full
            /// name that Type.GetType can find.
            /// </summary>
            public const string WindowUserName = "System.String";
            public const string SpUserName = "System.String";
            public const string SpSiteUrl = "System.String";
            public const string CredentialsType = "System.Int32";
        }
        private struct Columns
        {
            public const string WindowUserName = "WindowUserName";
            public const string SpUserName = "SpUserName";
            public const string SpSiteUrl = "SpSiteUrl";
            public const string CredentialsType = "CredentialsType";
        }
        #endregion

        /// <summary>
        /// Any failure here is logged and rethrown as BubbleUiException, so a caller either gets an
        /// object with its properties loaded or no object at all.
        /// </summary>
        public ShuttleUser_xml()
        {
            try
            {
                objLog.Debug("CENTRAL: Shuttle User Xml :Started");
                mstrFileName = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
                // Each known product group ID gets its own subfolder, and any other value falls
                // back to DIRECT, so the user details are stored separately per product.
                if (License.Instance.ProductGroupID == 1003)
                {
                    objLog.Debug("CENTRAL: querySHUTTLE license");
                    mstrFileName = mstrFileName + "\\TalbeRen\\Query\\";
                }
                else if (License.Instance.ProductGroupID == 1001)
                {
                    mstrFileName = mstrFileName + "\\TalbeRen\\TRANSACTION\\";
                }
                else if (License.Instance.ProductGroupID == 2001)
                {
                    mstrFileName = mstrFileName + "\\TalbeRen\\WORKFLOW\\";
                }
                else
                {
                    mstrFileName = mstrFileName + "\\TalbeRen\\DIRECT\\";
                }
                if (!Directory.Exists(mstrFileName))
                {
                    Directory.CreateDirectory(mstrFileName);
                }

                mstrFileName = mstrFileName + "\\eShuttleUsers.xml";
                // On first run Save writes a file that has the tables and schema but no rows,
                // because _spSiteUrl is still empty. This lets the Load below read the file.
                if (!(File.Exists(mstrFileName)))
                {
                    objLog.Debug("CENTRAL: saving default setting ");
                    Save();
                }

                Load();
            }
            catch (Exception ex)
            {
                objLog.Error("CENTRAL: " + ex.Message, ex);
                throw new Central.Utilities.BubbleUiException(ex.Message, ex);
            }
        }

        public string WindowUserName
        {
            get { return _windowUserName; }
            set { _windowUserName = value; }
        }

        public string SpSiteUrl
        {
            get { return _spSiteUrl; }
            set { _spSiteUrl = value; }
        }

        public string SpUserName
        {
            get { return _spUserName; }
            set { _spUserName = value; }
        }

        public WebProxy.EnuCredentialsType CredentialsType
        {
            get { return _credentialsType; }
            set { _credentialsType = value; }
        }

        public System.Data.DataTable GetShuttleUserWithDomainName(string pstrWindowUserName)
        {
            try
            {
                objLog.Debug("CENTRAL: Getting ShuttleUser With DomainName :Started , parameter pstrWindowUserName: " + pstrWindowUserName);
                if (_windowUserName.Trim().ToUpper() == (pstrWindowUserName ?? string.Empty).Trim().ToUpper())
                {
                    objLog.Debug("CENTRAL: Getting ShuttleUser With DomainName :Success");
                    // Returns the whole LastLogon table, not just a row. The caller reads the
                    // values from its first row.
                    return mdtblLastLogon;
                }
                else
                {
                    return null;
                }
            }
            catch (Exception ex)
            {
                objLog.Error("CENTRAL: " + ex.Message, ex);
                throw new Central.Utilities.BubbleUiException(ex.Message, ex);
            }
        }

        /// <summary>
        /// Replaces all four stored values and persists them right away. Save catches and logs its
        /// own errors, so a failed write does not reach the catch below.
        /// </summary>
        public void AddShuttleUser(string pstrWindowsUserName, string pstrWssUserName, string pstreShuttleSiteUrl, WebProxy.EnuCredentialsType penuCredentialsType)
        {
            try
            {
                objLog.Debug("CENTRAL: Adding ShuttleUser :Started , parameter pstrWindowsUserName: " + pstrWindowsUserName + ", pstrWssUserName: " + pstrWssUserName + ", pstreShuttleSiteUrl: " + pstreShuttleSiteUrl + ", penuCredentialsType: " + penuCredentialsType);
                _windowUserName = pstrWindowsUserName;
                _spUserName = pstrWssUserName;
                _spSiteUrl = pstreShuttleSiteUrl;
                _credentialsType = penuCredentialsType;
                Save();
                objLog.Debug("CENTRAL: Adding ShuttleUser :Success");
            }
            catch (Exception ex)
            {
                objLog.Error("CENTRAL: " + ex.Message, ex);
                throw new Central.Utilities.BubbleUiException(ex.Message, ex);
            }
        }

        public void Save()
        {
            try
            {
                objLog.Debug("CENTRAL: Saving Xml :Started");
                // New, empty objects are created first. When the file exists, ReadXml then fills
                // the DataSet with the tables already saved, which keeps earlier site URLs in the
                // list.
                mdseteShuttleLogon = new DataSet(McstrDataSetName);
                mdtblLastLogon = new DataTable(McstrdtblLastLogon);
                mdtblSiteListItems = new DataTable(McstrdtblSiteListItems);
                if ((File.Exists(mstrFileName)))
                {
                    mdseteShuttleLogon.ReadXml(mstrFileName);
                }

                // SaveLastLogon runs before SaveSiteListItems. In a file created by this class,
                // LastLogon is therefore the first table added to the DataSet.
                SaveLastLogon();
                SaveSiteListItems();

                // The schema is written so that column types, such as Int32 for CredentialsType,
                // come back the same on the next ReadXml.
                mdseteShuttleLogon.WriteXml(mstrFileName, XmlWriteMode.WriteSchema);
                objLog.Debug("CENTRAL: Saving Xml :Success");
            }
            catch (Exception ex)
            {
                // Errors are only logged here and are not rethrown. Callers such as the
                // constructor and AddShuttleUser go on as if the save succeeded.
                objLog.Error("CENTRAL :" + ex.Message, ex);
            }
        }

        public DataTable GetSiteUrlList()
        {
            try
            {
                objLog.Debug("CENTRAL: Getting Site url list :Started");
                // A new empty table is returned unless the loaded DataSet holds at least two
                // tables and one of them is SiteListItem.
                mdtblSiteListItems = new DataTable(McstrdtblSiteListItems);
                if (mdseteShuttleLogon.Tables.Count >= 2 && mdseteShuttleLogon.Tables.Contains(McstrdtblSiteListItems))
                {
                    mdtblSiteListItems = mdseteShuttleLogon.Tables[McstrdtblSiteListItems];
                }
                objLog.Debug("CENTRAL: Getting Site url list :Success");
                return mdtblSiteListItems;
            }
            catch (Exception ex)
            {
                objLog.Error("CENTRAL: " + ex.Message, ex);
                throw new Central.Utilities.BubbleUiException(ex.Message, ex);
            }
        }

        /// <summary>
        /// Must be called from Save after the DataSet has been read, because it either reuses the
        /// table from the file or fills the new one that Save created.
        /// </summary>
        private void SaveSiteListItems()
        {
            try
            {
                objLog.Debug("CENTRAL: Saving Site List Items :Started");
                if (mdseteShuttleLogon.Tables.Contains(McstrdtblSiteListItems))
                {
                    mdtblSiteListItems = mdseteShuttleLogon.Tables[McstrdtblSiteListItems];
                }
                // Adds the SpSiteUrl column only if it is missing, so this is harmless when the
                // table already came from the file.
                CreateDataColumn(McstrdtblSiteListItems);

                // An empty URL adds no row. That is how the first-run Save produces an empty list.
                if (_spSiteUrl.Length > 0)
                {
                    DataRow dr = mdtblSiteListItems.NewRow();

                    if (mdtblSiteListItems.Rows.Count == 0)
                    {
                        dr["SpSiteUrl"] = _spSiteUrl;
                        mdtblSiteListItems.Rows.Add(dr);
                    }
                    else
                    {
                        // Single quotes are doubled for the Select filter syntax, so O'Brien
                        // becomes 'O''Brien'. With the default CaseSensitive of false, a URL that
                        // differs only in case counts as a duplicate and is not added.
                        DataRow[] rows = mdtblSiteListItems.Select("SpSiteUrl='" + _spSiteUrl.Replace("'", "''") + "'");
                        if (rows.Length == 0)
                        {
                            dr["SpSiteUrl"] = _spSiteUrl;
                            mdtblSiteListItems.Rows.Add(dr);
                        }
                    }
                }

                // The table is added only when the file did not already contain it. Adding the
                // same table a second time would throw.
                if (!mdseteShuttleLogon.Tables.Contains(McstrdtblSiteListItems))
                {
                    mdseteShuttleLogon.Tables.Add(mdtblSiteListItems);
                }
                objLog.Debug("CENTRAL: Saving Site List Items :Success");
            }
            catch (Exception ex)
            {
                objLog.Error("CENTRAL: " + ex.Message, ex);
                throw new Central.Utilities.BubbleUiException(ex.Message, ex);
            }
        }

        /// <summary>
        /// Keeps exactly one row: row 0 is overwritten in place, or a row is created when the table
        /// is empty.
        /// </summary>
        private void SaveLastLogon()
        {
            try
            {
                objLog.Debug("Save Last Logon Details :Started");
                if (mdseteShuttleLogon.Tables.Contains(McstrdtblLastLogon))
                {
                    mdtblLastLogon = mdseteShuttleLogon.Tables[McstrdtblLastLogon];
                }
                CreateDataColumn(McstrdtblLastLogon);

                // Without a site URL the existing row, if any, is left unchanged.
                if (_spSiteUrl.Length > 0)
                {
                    DataRow dr;
                    if (mdtblLastLogon.Rows.Count == 0)
                    {
                        objLog.Debug(" create new empty row if no row exist");
                        // NewRow only creates a detached row. It joins the table through the
                        // Rows.Add below, after its values are set.
                        dr = mdtblLastLogon.NewRow();
                    }
                    else
                    {
                        dr = mdtblLastLogon.Rows[0];
                    }

                    dr["WindowUserName"] = _windowUserName;
                    dr["SpUserName"] = _spUserName;
                    dr["SpSiteUrl"] = _spSiteUrl;
                    // The enum is stored in the Int32 column defined in ColumnTypes.
                    dr["CredentialsType"] = _credentialsType;

                    if (mdtblLastLogon.Rows.Count == 0)
                    {
                        mdtblLastLogon.Rows.Add(dr);
                    }
                }

                if (!mdseteShuttleLogon.Tables.Contains(McstrdtblLastLogon))
                {
                    mdseteShuttleLogon.Tables.Add(mdtblLastLogon);
                }
                objLog.Debug("Save Last Logon Details :Success");
            }
            catch (Exception ex)
            {
                objLog.Error("CENTRAL: " + ex.Message, ex);
                throw new Central.Utilities.BubbleUiException(ex.Message, ex);
            }
        }

        /// <summary>
        /// Table names other than the two known ones are ignored and no columns are added.
        /// </summary>
        private void CreateDataColumn(string pstrTableName)
        {
            try
            {
                objLog.Debug(" Creating Data Column :Started, parameter pstrTableName: " + pstrTableName);
                if (pstrTableName == McstrdtblLastLogon)
                {
                    AddColumn(mdtblLastLogon, Columns.WindowUserName, ColumnTypes.WindowUserName, Columns.WindowUserName);
                    AddColumn(mdtblLastLogon, Columns.SpUserName, ColumnTypes.SpUserName, Columns.SpUserName);
                    AddColumn(mdtblLastLogon, Columns.SpSiteUrl, ColumnTypes.SpSiteUrl, Columns.SpSiteUrl);
                    AddColumn(mdtblLastLogon, Columns.CredentialsType, ColumnTypes.CredentialsType, Columns.CredentialsType);
                }
                else if (pstrTableName == McstrdtblSiteListItems)
                {
                    AddColumn(mdtblSiteListItems, Columns.SpSiteUrl, ColumnTypes.SpSiteUrl, Columns.SpSiteUrl);
                }
                objLog.Debug(" Creating Data Column :Success");
            }
            catch (Exception ex)
            {
                objLog.Error("CENTRAL: " + ex.Message, ex);
                throw new Central.Utilities.BubbleUiException(ex.Message, ex);
            }
        }

        /// <summary>
        /// Adds a column only when it is missing, so calling this on a table read back from the
        /// file does not throw on duplicates. The type is resolved from its name string, for
        /// example "System.Int32".
        /// </summary>
        private void AddColumn(DataTable pdtbl, string pstrColumnName, string pstrType, string pstrCaption)
        {
            try
            {
                objLog.Debug(" Adding Column :Started");
                if (!(pdtbl.Columns.Contains(pstrColumnName)))
                {
                    pdtbl.Columns.Add(new DataColumn(pstrColumnName, System.Type.GetType(pstrType)));
                    pdtbl.Columns[pstrColumnName].Caption = pstrCaption;
                }
                objLog.Debug(" Adding Column :Started");
            }
            catch (Exception ex)
            {
                objLog.Error("CENTRAL: " + ex.Message, ex);
                throw new Central.Utilities.BubbleUiException(ex.Message, ex);
            }
        }

        /// <summary>
        /// Reads the file path set by the constructor into a new DataSet. It copies values into the
        /// fields only when the file holds at least two tables and the first has rows.
        /// </summary>
        private void Load()
        {
            try
            {
                objLog.Debug(" Load xml file and populate class property :Started");
                mdseteShuttleLogon = new DataSet(McstrDataSetName);
                mdtblLastLogon = new DataTable(McstrdtblLastLogon);

                mdseteShuttleLogon.ReadXml(mstrFileName);
                if (mdseteShuttleLogon.Tables.Count >= 2 && mdseteShuttleLogon.Tables[0].Rows.Count > 0)
                {
                    if (mdseteShuttleLogon.Tables.Contains(McstrdtblLastLogon))
                    {
                        mdtblLastLogon = mdseteShuttleLogon.Tables[McstrdtblLastLogon];
                    }
                    // Only the first row is read, matching the single row that SaveLastLogon
                    // keeps.
                    DataRow dr = mdtblLastLogon.Rows[0];
                    if (mdtblLastLogon.Columns.Contains("WindowUserName"))
                    {
                        objLog.Debug(" Contain window user name");
                        // Missing columns or DBNull values leave the matching field at its current
                        // value, which after construction is an empty string or the enum default.
                        if (dr["WindowUserName"] != System.DBNull.Value)
                        {
                            _windowUserName = dr["WindowUserName"].ToString();
                        }
                    }
                    if (mdtblLastLogon.Columns.Contains("SpUserName"))
                    {
                        objLog.Debug(" Contain SPuser name");
                        if (dr["SpUserName"] != System.DBNull.Value)
                        {
                            _spUserName = dr["SpUserName"].ToString();
                        }
                    }
                    if (mdtblLastLogon.Columns.Contains("SpSiteUrl"))
                    {
                        objLog.Debug(" Contain SpSiteUrl");
                        if (dr["SpSiteUrl"] != System.DBNull.Value)
                        {
                            _spSiteUrl = dr["SpSiteUrl"].ToString();
                        }
                    }
                    if (mdtblLastLogon.Columns.Contains("CredentialsType"))
                    {
                        objLog.Debug(" Contain CredentialsType");
                        if (dr["CredentialsType"] != System.DBNull.Value)
                        {
                            // This direct cast expects the stored value to have the column's Int32
                            // type, which the schema written by Save restores on ReadXml.
                            _credentialsType = (WebProxy.EnuCredentialsType)dr["CredentialsType"];
                        }
                    }
                }
                objLog.Debug(" Load xml file and populate class property :Success");
            }
            catch (Exception ex)
            {
                objLog.Error("CENTRAL: " + ex.Message, ex);
                throw new Central.Utilities.BubbleUiException(ex.Message, ex);
            }
        }
    }
}
