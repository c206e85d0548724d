/*
 * Reads and writes one web application's configuration in SQL Server through stored procedures:
 * plugin, InfoPath control and participant resolver entries, global name/value settings, license
 * keys, scheduler jobs and history, logging settings and usage figures. The constructor binds the
 * instance to a web application GUID and loads that application's impersonation user name,
 * password and domain from farm properties. Each database method finds its connection from the
 * same GUID. Most then build SqlParameters, test for Windows authentication and call SqlHelper,
 * inside a DBImpersonator scope when integrated security applies. Typed public wrappers pass a
 * type code to shared private helpers.
 */
using System;
using System.Data;
using System.Data.SqlClient;
using System.Xml.Serialization;
using System.Xml.Schema;
using System.Xml;

using RaltaFen.SQL;

namespace RaltaFen.DataAccessLayer
{
    /// <summary>
    /// Keeps no database state between calls. Each method builds its own parameters and runs its
    /// own stored procedure, so once constructed the instance can be used in any order. The only
    /// shared state is the GUID and the three credential strings, and nothing after the constructor
    /// assigns any of them.
    /// </summary>
    public class WFServerConfiguration
    {
        /// <summary>
        /// The impersonation user name, together with the password and domain fields below it, is
        /// read once in the constructor and never refreshed. SetDBCredentialOnFarm writes new
        /// values to the farm store but leaves these fields alone. Later impersonated calls on the
        /// same instance therefore still use the values loaded at construction.
        /// </summary>
        String m_strUserName;
        String m_strUserPassword;
        String m_strUserDomain;
        private string strWebAppGuid = string.Empty;

        /// <summary>
        /// Each farm property key is the setting name joined to the GUID by an underscore. For a
        /// GUID string 1234, the user name is looked up under DatabaseImpersonationUsername_1234,
        /// the password under DatabaseImpersonationPassword_1234, and the domain under
        /// DatabaseImpersonationDomain_1234. All three lookups finish before any method can open a
        /// database call, so the credentials are in place for the first impersonated request.
        /// </summary>
        public WFServerConfiguration(string pstrWebAppGuid)
        {
            m_strUserName = RaltaFen.SQL.DBConnection.GetFarmProperty("DatabaseImpersonationUsername" + "_" + pstrWebAppGuid);
            m_strUserPassword = RaltaFen.SQL.DBConnection.GetFarmProperty("DatabaseImpersonationPassword" + "_" + pstrWebAppGuid);
            m_strUserDomain = RaltaFen.SQL.DBConnection.GetFarmProperty("DatabaseImpersonationDomain" + "_" + pstrWebAppGuid);
            strWebAppGuid = pstrWebAppGuid;
        }

        /// <summary>
        /// Returns the whole DataSet from the private helper without choosing a table. Callers
        /// receive every result set the procedure produces, or null if SqlHelper returned none.
        /// </summary>
        public DataSet GetServerConfigurationDataAndCount()
        {
            return GetAllServerConfigurationDataAndCount();
        }

        /// <summary>
        /// Takes a different route from the rest of the class. It calls
        /// WFAdminSQLHelper.ExecuteFill with the GUID as the first argument and a null parameter
        /// list, with no Windows-authentication test or DBImpersonator here. The first table of the
        /// result is returned as it stands, without the Tables.Count check the other readers make.
        /// </summary>
        public DataTable GetSiteListConfigurationKeyData()
        {
            DataSet ds = WFAdminSQLHelper.ExecuteFill(strWebAppGuid, "[ws_GetSiteAndListKeys]", CommandType.StoredProcedure, null);
            DataTable dt = ds.Tables[0];
            return dt;
        }

        /// <summary>
        /// Fetches the plugin list shown in the designer. The first result table is renamed
        /// PluginRegistry before Copy, so the returned table carries that name. Copy builds a new
        /// DataTable with the same schema and rows that belongs to no DataSet, so the caller can
        /// add it to its own DataSet.
        /// </summary>
        public DataTable GetPluginsForDesigner()
        {
            DataTable oPluginsTable = null;
            DataSet dsPlugins = null;
            string strSP = "sp_GetPluginsForDesigner";

            // NVarChar(40) fits a GUID in text form: 36 characters plain, or 38 with braces. The
            // same width is used for @Guid throughout the class.
            SqlParameter sqlGuid = new SqlParameter("@Guid", SqlDbType.NVarChar, 40); ;
            sqlGuid.Value = strWebAppGuid;

            String connectionString = RaltaFen.SQL.DBConnection.GetConnectionString(strWebAppGuid);
            // With integrated security, the server sees the Windows identity of the calling
            // thread, so the call is made only after Impersonate. The using statement disposes the
            // DBImpersonator when the block ends, including when SqlHelper throws. The
            // non-impersonated branch runs the identical call under the current identity.
            if (WFUtility.IsWindowsAuthentication(connectionString))
            {
                using (DBImpersonator oDBImpersonator = new DBImpersonator(m_strUserName, m_strUserPassword, m_strUserDomain))
                {
                    oDBImpersonator.Impersonate();
                    dsPlugins = SqlHelper.ExecuteDataset(connectionString, CommandType.StoredProcedure, strSP, sqlGuid);
                }
            }
            else
            {
                dsPlugins = SqlHelper.ExecuteDataset(connectionString, CommandType.StoredProcedure, strSP, sqlGuid);
            }

            // Both conditions are needed before Tables[0] is read: the null test covers a helper
            // that returns no DataSet, and the count test covers a DataSet with no tables. The &&
            // stops at the first false operand, so the indexer is never reached in either case.
            if (dsPlugins != null && dsPlugins.Tables.Count > 0)
            {
                oPluginsTable = dsPlugins.Tables[0];
            }

            oPluginsTable.TableName = "PluginRegistry";
            return oPluginsTable.Copy();
        }

        /// <summary>
        /// Lists enabled plugins only. The shared helper always sends the Enable status, so entries
        /// stored with any other status are not requested. The result is null when the procedure
        /// returns no table.
        /// </summary>
        public DataTable GetAllPlugins()
        {
            return GetServerConfiguration(WFServerConfigurationTypes.Plugin);
        }

        /// <summary>
        /// Looks up one plugin by name. Unlike the list form, the helper behind this sends no
        /// status, only GUID, type and name, so whether disabled entries are returned depends on
        /// the procedure.
        /// </summary>
        public DataTable GetPlugin(string strName)
        {
            return GetServerConfiguration(strName, WFServerConfigurationTypes.Plugin);
        }

        /// <summary>
        /// New plugins go through the shared insert-or-update procedure with Id 0 and Enable
        /// status. UpdatePlugin calls the same procedure but passes an existing id and the caller's
        /// status. Both wrappers discard the count that the helper returns.
        /// </summary>
        public void InsertPlugin(string strMetaData, string strName)
        {
            InsertUpdateServerConfiguration(0, strMetaData, strName, (int)WFServerConfigurationTypes.Plugin, (int)WFServerConfigurationStatusTypes.Enable);
        }

        public void UpdatePlugin(int intId, string strMetaData, string strName, WFServerConfigurationStatusTypes oStatus)
        {
            InsertUpdateServerConfiguration(intId, strMetaData, strName, (int)WFServerConfigurationTypes.Plugin, (int)oStatus);
        }

        /// <summary>
        /// Only the id reaches the delete procedure; neither type code nor GUID is sent.
        /// DeleteFormControl, DeleteInfoPathControl and DeleteParticipantResolver run the identical
        /// call, so any of them removes whichever row has that id.
        /// </summary>
        public void DeletePlugin(int intId)
        {
            DeleteServerConfiguration(intId);
        }

        /// <summary>
        /// Selects plugin XML by name. The overload below selects it by numeric id through a
        /// separate procedure. Both return an empty string when no value comes back.
        /// </summary>
        public string GetPluginXML(string strName)
        {
            return GetServerConfigurationXML((int)WFServerConfigurationTypes.Plugin, strName);
        }

        public string GetPluginXML(int intId)
        {
            return GetServerConfigurationXML((int)WFServerConfigurationTypes.Plugin, intId);
        }

        /// <summary>
        /// Sends a whole plugin XML document to the fill procedure. Carriage returns, line feeds
        /// and apostrophes are removed outright, not escaped. For example, &lt;p&gt;it's&lt;/p&gt;
        /// followed by CR LF arrives as &lt;p&gt;its&lt;/p&gt;. SendZentevexConfig instead turns
        /// the same characters into character references.
        /// </summary>
        public void SendPluginXml(string pstrData)
        {
            string strSP = "ws_FillWfPluginFromXML";
            // The three Replace calls each build a new string, and the order between them does not
            // matter because each removes a different single character.
            pstrData = pstrData.Replace("\r", "");
            pstrData = pstrData.Replace("\n", "");
            pstrData = pstrData.Replace("'", "");
            // The assignments below depend on this order: index 0 is @Guid and index 1 is
            // @XmlQuery. Because @XmlQuery is typed Xml, the text left after stripping must still
            // be well-formed XML for the server to accept it.
            SqlParameter[] arrParams = 
            {
                new SqlParameter("@Guid", SqlDbType.NVarChar, 40),
                new SqlParameter("@XmlQuery", SqlDbType.Xml)
            };

            arrParams[0].Value = strWebAppGuid;
            arrParams[1].Value = pstrData;

            String strConnectionString = RaltaFen.SQL.DBConnection.GetConnectionString(strWebAppGuid);
            if (WFUtility.IsWindowsAuthentication(strConnectionString))
            {
                using (DBImpersonator oDBImpersonator = new DBImpersonator(m_strUserName, m_strUserPassword, m_strUserDomain))
                {
                    oDBImpersonator.Impersonate();
                    // Passes an extra true argument, which selects a different SqlHelper overload
                    // from the one used by SendZentevexConfig and the private helpers. The plugin,
                    // form control and participant resolver senders all use the same true form.
                    SqlHelper.ExecuteNonQuery(strConnectionString, true, CommandType.StoredProcedure, strSP, arrParams);
                }
            }
            else
            {
                SqlHelper.ExecuteNonQuery(strConnectionString, true, CommandType.StoredProcedure, strSP, arrParams);
            }
        }

        /// <summary>
        /// Global configuration entries are name/value pairs scoped by this instance's GUID. The
        /// public methods here only delegate. Insert passes Id 0 and Update passes the caller's id
        /// to the same procedure. Delete works by name, not id.
        /// </summary>
        public DataTable GetAllGlobalConfigurations()
        {
            return GetAllGlobalConfiguration();
        }

        /// <summary>
        /// Returns an empty string both when no row matches and when the stored value is NULL. A
        /// caller cannot tell a missing key from an empty one without listing all entries.
        /// </summary>
        public string GetGlobalConfiguration(string strName)
        {
            return GetGlobalConfigurationByName(strName);
        }

        public void InsertGlobalConfiguration(string strName, string strValue)
        {
            InsertUpdateGlobalConfiguration(0, strName, strValue);
        }

        public void UpdateGlobalConfiguration(int intId, string strName, string strValue)
        {
            InsertUpdateGlobalConfiguration(intId, strName, strValue);
        }

        public void DeleteGlobalConfiguration(string strName)
        {
            DeleteGlobalConfig(strName);
        }

        /// <summary>
        /// Sends no GUID, so the list of configuration type codes is the same for every web
        /// application that shares the connection.
        /// </summary>
        public DataTable GetServerConfigurationTypes()
        {
            return GetConfigurationTypes();
        }

        /// <summary>
        /// Sends the global configuration XML to its fill procedure. Unlike the other senders, it
        /// keeps line breaks and apostrophes as character references rather than deleting them, and
        /// it calls the SqlHelper overload without the true flag.
        /// </summary>
        public void SendZentevexConfig(string pstrData)
        {
            string strSP = "ws_FillWfGlobalConfigFromXml";
            // Carriage returns are replaced first, then line feeds, then apostrophes. For example
            // "it's\r\nok" becomes "it&apos;s&#xD;&#xA;ok". A CRLF pair therefore turns into two
            // separate references.
            pstrData = pstrData.Replace("\r", "&#xD;");
            pstrData = pstrData.Replace("\n", "&#xA;");
            pstrData = pstrData.Replace("'", "&apos;");
            SqlParameter[] arrParams = 
            {
                new SqlParameter("@Guid", SqlDbType.NVarChar, 40),
                new SqlParameter("@XmlQuery", SqlDbType.Xml)
            };

            arrParams[0].Value = strWebAppGuid;
            arrParams[1].Value = pstrData;

            String strConnectionString = RaltaFen.SQL.DBConnection.GetConnectionString(strWebAppGuid);
            if (WFUtility.IsWindowsAuthentication(strConnectionString))
            {
                using (DBImpersonator oDBImpersonator = new DBImpersonator(m_strUserName, m_strUserPassword, m_strUserDomain))
                {
                    oDBImpersonator.Impersonate();
                    SqlHelper.ExecuteNonQuery(strConnectionString, CommandType.StoredProcedure, strSP, arrParams);
                }
            }
            else
            {
                SqlHelper.ExecuteNonQuery(strConnectionString, CommandType.StoredProcedure, strSP, arrParams);
            }
        }

        /// <summary>
        /// Same flow as GetPluginsForDesigner but calls the form-controls procedure. It returns a
        /// detached copy of the first table renamed FormControls.
        /// </summary>
        public DataTable GetFormControlsForDesigner()
        {
            DataTable oFormControlsTable = null;
            DataSet dsFormControls = null;
            string strSP = "ws_GetFormControlsForDesigner";

            SqlParameter sqlGuid = new SqlParameter("@Guid", SqlDbType.NVarChar, 40); ;
            sqlGuid.Value = strWebAppGuid;

            String connectionString = RaltaFen.SQL.DBConnection.GetConnectionString(strWebAppGuid);
            if (WFUtility.IsWindowsAuthentication(connectionString))
            {
                using (DBImpersonator oDBImpersonator = new DBImpersonator(m_strUserName, m_strUserPassword, m_strUserDomain))
                {
                    oDBImpersonator.Impersonate();
                    dsFormControls = SqlHelper.ExecuteDataset(connectionString, CommandType.StoredProcedure, strSP, sqlGuid);
                }
            }
            else
            {
                dsFormControls = SqlHelper.ExecuteDataset(connectionString, CommandType.StoredProcedure, strSP, sqlGuid);
            }

            if (dsFormControls != null && dsFormControls.Tables.Count > 0)
            {
                oFormControlsTable = dsFormControls.Tables[0];
            }

            oFormControlsTable.TableName = "FormControls";
            return oFormControlsTable.Copy();
        }

        /// <summary>
        /// InfoPath controls share the server configuration procedures and helpers with plugins and
        /// participant resolvers; only the InfoPathControl type code differs. Listing returns
        /// enabled entries only.
        /// </summary>
        public DataTable GetAllInfoPathControls()
        {
            return GetServerConfiguration(WFServerConfigurationTypes.InfoPathControl);
        }

        public DataTable GetInfoPathControl(string strName)
        {
            return GetServerConfiguration(strName, WFServerConfigurationTypes.InfoPathControl);
        }

        public void InsertInfoPathControl(string strMetaData, string strName)
        {
            InsertUpdateServerConfiguration(0, strMetaData, strName, (int)WFServerConfigurationTypes.InfoPathControl, (int)WFServerConfigurationStatusTypes.Enable);
        }

        public void UpdateInfoPathControl(int intId, string strMetaData, string strName, WFServerConfigurationStatusTypes oStatus)
        {
            InsertUpdateServerConfiguration(intId, strMetaData, strName, (int)WFServerConfigurationTypes.InfoPathControl, (int)oStatus);
        }

        /// <summary>
        /// Despite its name, it runs the same id-only delete as DeleteInfoPathControl and
        /// DeleteParticipantResolver.
        /// </summary>
        public void DeleteFormControl(int intId)
        {
            DeleteServerConfiguration(intId);
        }

        public string GetInfoPathControlXML(string strName)
        {
            return GetServerConfigurationXML((int)WFServerConfigurationTypes.InfoPathControl, strName);
        }

        public string GetInfoPathControlXML(int intId)
        {
            return GetServerConfigurationXML((int)WFServerConfigurationTypes.InfoPathControl, intId);
        }

        /// <summary>
        /// Strips CR, LF and apostrophes exactly as SendPluginXml does, then calls the
        /// form-controls fill procedure through the same true-flag overload.
        /// </summary>
        public void SendFormControlsXml(string pstrData)
        {
            string strSP = "ws_FillFormControlsFromXml";
            pstrData = pstrData.Replace("\r", "");
            pstrData = pstrData.Replace("\n", "");
            pstrData = pstrData.Replace("'", "");
            SqlParameter[] arrParams = 
            {
                new SqlParameter("@Guid", SqlDbType.NVarChar, 40),
                new SqlParameter("@XmlQuery", SqlDbType.Xml)
            };

            arrParams[0].Value = strWebAppGuid;
            arrParams[1].Value = pstrData;

            String strConnectionString = RaltaFen.SQL.DBConnection.GetConnectionString(strWebAppGuid);
            if (WFUtility.IsWindowsAuthentication(strConnectionString))
            {
                using (DBImpersonator oDBImpersonator = new DBImpersonator(m_strUserName, m_strUserPassword, m_strUserDomain))
                {
                    oDBImpersonator.Impersonate();
                    SqlHelper.ExecuteNonQuery(strConnectionString, true, CommandType.StoredProcedure, strSP, arrParams);
                }
            }
            else
            {
                SqlHelper.ExecuteNonQuery(strConnectionString, true, CommandType.StoredProcedure, strSP, arrParams);
            }
        }

        /// <summary>
        /// Reads participant resolvers for the designer and returns a detached copy of the first
        /// table renamed ParticipantResolvers, following the same pattern as the plugin and
        /// form-control readers.
        /// </summary>
        public DataTable GetParticipantResolversForDesigner()
        {
            DataTable oPRTable = null;
            DataSet dsPRs = null;
            string strSP = "ws_GetPRsForDesigner";

            SqlParameter sqlGuid = new SqlParameter("@Guid", SqlDbType.NVarChar, 40); ;
            sqlGuid.Value = strWebAppGuid;

            String connectionString = RaltaFen.SQL.DBConnection.GetConnectionString(strWebAppGuid);
            if (WFUtility.IsWindowsAuthentication(connectionString))
            {
                using (DBImpersonator oDBImpersonator = new DBImpersonator(m_strUserName, m_strUserPassword, m_strUserDomain))
                {
                    oDBImpersonator.Impersonate();
                    dsPRs = SqlHelper.ExecuteDataset(connectionString, CommandType.StoredProcedure, strSP, sqlGuid);
                }
            }
            else
            {
                dsPRs = SqlHelper.ExecuteDataset(connectionString, CommandType.StoredProcedure, strSP, sqlGuid);
            }

            if (dsPRs != null && dsPRs.Tables.Count > 0)
            {
                oPRTable = dsPRs.Tables[0];
            }

            oPRTable.TableName = "ParticipantResolvers";
            return oPRTable.Copy();
        }

        /// <summary>
        /// Enabled participant resolvers only; the type code is the only thing that separates them
        /// from plugins in the shared query.
        /// </summary>
        public DataTable GetAllParticipantResolvers()
        {
            return GetServerConfiguration(WFServerConfigurationTypes.ParticipantResolver);
        }

        public DataTable GetParticipantResolver(string strName)
        {
            return GetServerConfiguration(strName, WFServerConfigurationTypes.ParticipantResolver);
        }

        public void InsertParticipantResolver(string strMetaData, string strName)
        {
            InsertUpdateServerConfiguration(0, strMetaData, strName, (int)WFServerConfigurationTypes.ParticipantResolver, (int)WFServerConfigurationStatusTypes.Enable);
        }

        public void UpdateParticipantResolver(int intId, string strMetaData, string strName, WFServerConfigurationStatusTypes oStatus)
        {
            InsertUpdateServerConfiguration(intId, strMetaData, strName, (int)WFServerConfigurationTypes.ParticipantResolver, (int)oStatus);
        }

        public void DeleteParticipantResolver(int intId)
        {
            DeleteServerConfiguration(intId);
        }

        public void DeleteInfoPathControl(int intId)
        {
            DeleteServerConfiguration(intId);
        }

        public string GetParticipantResolverXML(string strName)
        {
            return GetServerConfigurationXML((int)WFServerConfigurationTypes.ParticipantResolver, strName);
        }

        public string GetParticipantResolverXML(int intId)
        {
            return GetServerConfigurationXML((int)WFServerConfigurationTypes.ParticipantResolver, intId);
        }

        /// <summary>
        /// Prepares the text as SendPluginXml does, with CR, LF and apostrophes removed, before
        /// binding it as an Xml parameter for the participant resolver fill procedure.
        /// </summary>
        public void SendPRXml(string pstrData)
        {
            String strSP = "ws_FillWfParticipantResolverFromXml";
            pstrData = pstrData.Replace("\r", "");
            pstrData = pstrData.Replace("\n", "");
            pstrData = pstrData.Replace("'", "");
            SqlParameter[] arrParams = 
            {
                new SqlParameter("@Guid", SqlDbType.NVarChar, 40),
                new SqlParameter("@XmlQuery", SqlDbType.Xml)
            };

            arrParams[0].Value = strWebAppGuid;
            arrParams[1].Value = pstrData;

            String strConnectionString = RaltaFen.SQL.DBConnection.GetConnectionString(strWebAppGuid);
            // With integrated security the call runs under the configured impersonation account.
            if (WFUtility.IsWindowsAuthentication(strConnectionString))
            {
                using (DBImpersonator oDBImpersonator = new DBImpersonator(m_strUserName, m_strUserPassword, m_strUserDomain))
                {
                    oDBImpersonator.Impersonate();
                    SqlHelper.ExecuteNonQuery(strConnectionString, true, CommandType.StoredProcedure, strSP, arrParams);
                }
            }
            else
            {
                SqlHelper.ExecuteNonQuery(strConnectionString, true, CommandType.StoredProcedure, strSP, arrParams);
            }
        }
        /// <summary>
        /// Each setting is written only when the new value is non-empty and differs from the one
        /// loaded at construction, so null or an empty string leaves it unchanged. User name and
        /// domain compare case-insensitively; the password compares case-sensitively. Changing
        /// Admin to admin writes nothing for the user name, while secret to Secret does write the
        /// password.
        /// </summary>
        public void SetDBCredentialOnFarm(String strUserName, String strPassword, String strDomain, string strConnectionString)
        {
            if (!string.IsNullOrEmpty(strUserName) && string.Compare(strUserName, m_strUserName, true) != 0)
            {
                DBConnection.SetFarmProperty("DatabaseImpersonationUsername" + "_" + strWebAppGuid, strUserName);
            }
            if (!string.IsNullOrEmpty(strPassword) && string.Compare(strPassword, m_strUserPassword) != 0)
            {
                DBConnection.SetFarmProperty("DatabaseImpersonationPassword" + "_" + strWebAppGuid, strPassword);
            }
            if (!string.IsNullOrEmpty(strDomain) && string.Compare(strDomain, m_strUserDomain, true) != 0)
            {
                DBConnection.SetFarmProperty("DatabaseImpersonationDomain" + "_" + strWebAppGuid, strDomain);
            }
            // The connection string is compared with the value resolved at this moment, not with
            // one cached in the instance, and the comparison ignores case. A replacement is
            // written through SetConnectionString with String.Empty as the second argument; the
            // GUID is not passed to that call.
            String strConnectString = RaltaFen.SQL.DBConnection.GetConnectionString(strWebAppGuid);
            if (!string.IsNullOrEmpty(strConnectionString) && string.Compare(strConnectionString, strConnectString, true) != 0)
            {
                DBConnection.SetConnectionString(strConnectionString, String.Empty);
            }
        }

        /// <summary>
        /// Asks for enabled configurations only and passes the DataSet through unchanged, so all of
        /// its tables reach the public wrapper.
        /// </summary>
        private DataSet GetAllServerConfigurationDataAndCount()
        {
            DataSet dsConfigs = null;
            string strSP = "sp_GetAllServerConfigNameDataAndCount";

            SqlParameter sqlGuid = new SqlParameter("@Guid", SqlDbType.NVarChar, 40); ;
            sqlGuid.Value = strWebAppGuid;

            SqlParameter sqlStatus = new SqlParameter("@Status", SqlDbType.Int);
            sqlStatus.Value = (int)WFServerConfigurationStatusTypes.Enable;

            String connectionString = RaltaFen.SQL.DBConnection.GetConnectionString(strWebAppGuid);
            if (WFUtility.IsWindowsAuthentication(connectionString))
            {
                using (DBImpersonator oDBImpersonator = new DBImpersonator(m_strUserName, m_strUserPassword, m_strUserDomain))
                {
                    oDBImpersonator.Impersonate();
                    dsConfigs = SqlHelper.ExecuteDataset(connectionString, CommandType.StoredProcedure, strSP, sqlGuid, sqlStatus);
                }
            }
            else
            {
                dsConfigs = SqlHelper.ExecuteDataset(connectionString, CommandType.StoredProcedure, strSP, sqlGuid, sqlStatus);
            }
            return dsConfigs;
        }

        /// <summary>
        /// Backs every GetAll wrapper for the three typed kinds. It sends GUID, type code and the
        /// Enable status, and returns the first table, or null when no DataSet or no table comes
        /// back.
        /// </summary>
        private DataTable GetServerConfiguration(WFServerConfigurationTypes type)
        {
            DataTable oConfigsTable = null;
            DataSet dsConfigs = null;
            string strSP = "sp_GetAllServerConfiguration";

            SqlParameter sqlGuid = new SqlParameter("@Guid", SqlDbType.NVarChar, 40); ;
            sqlGuid.Value = strWebAppGuid;

            SqlParameter sqlType = new SqlParameter("@Type", SqlDbType.Int);
            sqlType.Value = (int)type;

            SqlParameter sqlStatus = new SqlParameter("@Status", SqlDbType.Int);
            sqlStatus.Value = (int)WFServerConfigurationStatusTypes.Enable;

            String connectionString = RaltaFen.SQL.DBConnection.GetConnectionString(strWebAppGuid);
            if (WFUtility.IsWindowsAuthentication(connectionString))
            {
                using (DBImpersonator oDBImpersonator = new DBImpersonator(m_strUserName, m_strUserPassword, m_strUserDomain))
                {
                    oDBImpersonator.Impersonate();
                    dsConfigs = SqlHelper.ExecuteDataset(connectionString, CommandType.StoredProcedure, strSP, sqlGuid, sqlType, sqlStatus);
                }
            }
            else
            {
                dsConfigs = SqlHelper.ExecuteDataset(connectionString, CommandType.StoredProcedure, strSP, sqlGuid, sqlType, sqlStatus);
            }

            if (dsConfigs != null && dsConfigs.Tables.Count > 0)
            {
                oConfigsTable = dsConfigs.Tables[0];
            }

            return oConfigsTable;
        }

        private DataTable GetServerConfiguration(string strName, WFServerConfigurationTypes type)
        {
            DataTable oConfigsTable = null;
            DataSet dsConfigs = null;
            string strSP = "sp_GetServerConfiguration";

            SqlParameter sqlGuid = new SqlParameter("@Guid", SqlDbType.NVarChar, 40); ;
            sqlGuid.Value = strWebAppGuid;

            SqlParameter sqlType = new SqlParameter("@Type", SqlDbType.Int);
            sqlType.Value = (int)type;

            SqlParameter sqlName = new SqlParameter("@Name", SqlDbType.NVarChar);
            sqlName.Value = strName;

            String connectionString = RaltaFen.SQL.DBConnection.GetConnectionString(strWebAppGuid);
            if (WFUtility.IsWindowsAuthentication(connectionString))
            {
                using (DBImpersonator oDBImpersonator = new DBImpersonator(m_strUserName, m_strUserPassword, m_strUserDomain))
                {
                    oDBImpersonator.Impersonate();
                    dsConfigs = SqlHelper.ExecuteDataset(connectionString, CommandType.StoredProcedure, strSP, sqlGuid, sqlType, sqlName);
                }
            }
            else
            {
                dsConfigs = SqlHelper.ExecuteDataset(connectionString, CommandType.StoredProcedure, strSP, sqlGuid, sqlType, sqlName);
            }

            if (dsConfigs != null && dsConfigs.Tables.Count > 0)
            {
                oConfigsTable = dsConfigs.Tables[0];
            }

            return oConfigsTable;
        }

        private Int32 InsertUpdateServerConfiguration(int intId, string strMetaData, string strName, int intType, int intStatus)
        {
            string strSP = "sp_InsertUpdateServerConfiguration";

            Int32 intResult = -1;
            SqlParameter[] arrParams = 
            {
                new SqlParameter("@Id", SqlDbType.Int, 32),
                new SqlParameter("@MetaData", SqlDbType.Xml),
                new SqlParameter("@Guid", SqlDbType.NVarChar, 40),
                new SqlParameter("@Name", SqlDbType.NVarChar, 128),
                new SqlParameter("@Status", SqlDbType.Int),
                new SqlParameter("@Type", SqlDbType.Int)
            };

            // Values are assigned by index, so index 4 is @Status and index 5 is @Type, even
            // though the method takes the type before the status. Reordering the array means
            // renumbering these lines.
            arrParams[0].Value = intId;
            arrParams[1].Value = strMetaData;
            arrParams[2].Value = strWebAppGuid;
            arrParams[3].Value = strName;
            arrParams[4].Value = intStatus;
            arrParams[5].Value = intType;

            String connectionString = RaltaFen.SQL.DBConnection.GetConnectionString(strWebAppGuid);
            if (WFUtility.IsWindowsAuthentication(connectionString))
            {
                using (DBImpersonator oDBImpersonator = new DBImpersonator(m_strUserName, m_strUserPassword, m_strUserDomain))
                {
                    oDBImpersonator.Impersonate();
                    intResult = SqlHelper.ExecuteNonQuery(connectionString, CommandType.StoredProcedure, strSP, arrParams);
                }
            }
            else
            {
                intResult = SqlHelper.ExecuteNonQuery(connectionString, CommandType.StoredProcedure, strSP, arrParams);
            }
            return intResult;
        }


        /// <summary>
        /// Shared by all four typed delete wrappers. The count from ExecuteNonQuery is ignored, so
        /// callers get no sign of whether a row was removed.
        /// </summary>
        private void DeleteServerConfiguration(int intId)
        {
            string strSP = "sp_DeleteServerConfiguration";

            SqlParameter[] arrParams = 
            {
                new SqlParameter("@Id", SqlDbType.Int)
            };

            arrParams[0].Value = intId;

            String strConnectionString = RaltaFen.SQL.DBConnection.GetConnectionString(strWebAppGuid);
            if (WFUtility.IsWindowsAuthentication(strConnectionString))
            {
                using (DBImpersonator oDBImpersonator = new DBImpersonator(m_strUserName, m_strUserPassword, m_strUserDomain))
                {
                    oDBImpersonator.Impersonate();
                    SqlHelper.ExecuteNonQuery(strConnectionString, CommandType.StoredProcedure, strSP, arrParams);
                }
            }
            else
            {
                SqlHelper.ExecuteNonQuery(strConnectionString, CommandType.StoredProcedure, strSP, arrParams);
            }
        }

        /// <summary>
        /// ExecuteScalar yields a single value, normally the first column of the first row. A null
        /// result becomes an empty string. A database NULL arrives as DBNull, whose ToString is
        /// also empty, so both cases give the caller an empty string.
        /// </summary>
        private string GetServerConfigurationXML(int intType, string strName)
        {
            string strSP = "sp_GetServerConfigurationXML";
            string strRetValue = string.Empty;

            SqlParameter[] arrParams = 
            {
                new SqlParameter("@Guid", SqlDbType.NVarChar, 40),
                new SqlParameter("@Type", SqlDbType.Int),
                new SqlParameter("@Name", SqlDbType.NVarChar)
            };

            arrParams[0].Value = strWebAppGuid;
            arrParams[1].Value = intType;
            arrParams[2].Value = strName;

            String connectionString = RaltaFen.SQL.DBConnection.GetConnectionString(strWebAppGuid);
            object oResult = null;
            if (WFUtility.IsWindowsAuthentication(connectionString))
            {
                using (DBImpersonator oDBImpersonator = new DBImpersonator(m_strUserName, m_strUserPassword, m_strUserDomain))
                {
                    oDBImpersonator.Impersonate();
                    oResult = SqlHelper.ExecuteScalar(connectionString, CommandType.StoredProcedure, strSP, arrParams);
                }
            }
            else
            {
                oResult = SqlHelper.ExecuteScalar(connectionString, CommandType.StoredProcedure, strSP, arrParams);
            }

            if (oResult != null)
            {
                strRetValue = oResult.ToString();
            }

            return strRetValue;
        }
        
        private string GetServerConfigurationXML(int intType, Int32 intId)
        {
            string strSP = "sp_GetServerConfigurationXMLForId";
            string strRetValue = string.Empty;

            SqlParameter[] arrParams = 
            {
                new SqlParameter("@Guid", SqlDbType.NVarChar, 40),
                new SqlParameter("@Type", SqlDbType.Int),
                new SqlParameter("@Id", SqlDbType.NVarChar)
            };

            arrParams[0].Value = strWebAppGuid;
            arrParams[1].Value = intType;
            arrParams[2].Value = intId;	

            String connectionString = RaltaFen.SQL.DBConnection.GetConnectionString(strWebAppGuid);
            object oResult = null;
            if (WFUtility.IsWindowsAuthentication(connectionString))
            {
                using (DBImpersonator oDBImpersonator = new DBImpersonator(m_strUserName, m_strUserPassword, m_strUserDomain))
                {
                    oDBImpersonator.Impersonate();
                    oResult = SqlHelper.ExecuteScalar(connectionString, CommandType.StoredProcedure, strSP, arrParams);
                }
            }
            else
            {
                oResult = SqlHelper.ExecuteScalar(connectionString, CommandType.StoredProcedure, strSP, arrParams);
            }

            if (oResult != null)
            {
                strRetValue = oResult.ToString();
            }

            return strRetValue;
        }

        /// <summary>
        /// Calls the type-list procedure with no parameters at all and returns its first table, or
        /// null.
        /// </summary>
        private DataTable GetConfigurationTypes()
        {
            DataTable oConfigsTable = null;
            DataSet dsConfigs = null;
            string strSP = "sp_GetConfigurationTypes";

            String connectionString = RaltaFen.SQL.DBConnection.GetConnectionString(strWebAppGuid);
            if (WFUtility.IsWindowsAuthentication(connectionString))
            {
                using (DBImpersonator oDBImpersonator = new DBImpersonator(m_strUserName, m_strUserPassword, m_strUserDomain))
                {
                    oDBImpersonator.Impersonate();
                    dsConfigs = SqlHelper.ExecuteDataset(connectionString, CommandType.StoredProcedure, strSP);
                }
            }
            else
            {
                dsConfigs = SqlHelper.ExecuteDataset(connectionString, CommandType.StoredProcedure, strSP);
            }

            if (dsConfigs != null && dsConfigs.Tables.Count > 0)
            {
                oConfigsTable = dsConfigs.Tables[0];
            }

            return oConfigsTable;
        }

        /// <summary>
        /// Lists every global entry stored under this GUID; returns null when no table comes back.
        /// </summary>
        private DataTable GetAllGlobalConfiguration()
        {
            DataTable oConfigsTable = null;
            DataSet dsConfigs = null;
            string strSP = "ws_GetAllGlobalConfiguration";

            SqlParameter sqlGuid = new SqlParameter("@Guid", SqlDbType.NVarChar, 40); ;
            sqlGuid.Value = strWebAppGuid;

            String connectionString = RaltaFen.SQL.DBConnection.GetConnectionString(strWebAppGuid);
            if (WFUtility.IsWindowsAuthentication(connectionString))
            {
                using (DBImpersonator oDBImpersonator = new DBImpersonator(m_strUserName, m_strUserPassword, m_strUserDomain))
                {
                    oDBImpersonator.Impersonate();
                    dsConfigs = SqlHelper.ExecuteDataset(connectionString, CommandType.StoredProcedure, strSP, sqlGuid);
                }
            }
            else
            {
                dsConfigs = SqlHelper.ExecuteDataset(connectionString, CommandType.StoredProcedure, strSP, sqlGuid);
            }

            if (dsConfigs != null && dsConfigs.Tables.Count > 0)
            {
                oConfigsTable = dsConfigs.Tables[0];
            }

            return oConfigsTable;
        }

        /// <summary>
        /// Caps the name parameter at 128 characters and maps a null or DBNull scalar to an empty
        /// string in one expression.
        /// </summary>
        private String GetGlobalConfigurationByName(string strName)
        {
            string strSP = "ws_GetGlobalKey";
            object strValue;

            SqlParameter sqlGuid = new SqlParameter("@Guid", SqlDbType.NVarChar, 40); ;
            sqlGuid.Value = strWebAppGuid;

            SqlParameter sqlName = new SqlParameter("@Name", SqlDbType.NVarChar, 128); ;
            sqlName.Value = strName;

            String connectionString = RaltaFen.SQL.DBConnection.GetConnectionString(strWebAppGuid);
            if (WFUtility.IsWindowsAuthentication(connectionString))
            {
                using (DBImpersonator oDBImpersonator = new DBImpersonator(m_strUserName, m_strUserPassword, m_strUserDomain))
                {
                    oDBImpersonator.Impersonate();
                    strValue = SqlHelper.ExecuteScalar(connectionString, CommandType.StoredProcedure, strSP, sqlGuid, sqlName);
                }
            }
            else
            {
                strValue = SqlHelper.ExecuteScalar(connectionString, CommandType.StoredProcedure, strSP, sqlGuid, sqlName);
            }

            return strValue == null ? string.Empty : strValue.ToString();
        }


        private Int32 InsertUpdateGlobalConfiguration(int intId, string strName, string strValue)
        {
            string strSP = "ws_InsertUpdateGlobalConfig";

            Int32 intResult = -1;
            SqlParameter[] arrParams = 
            {
                new SqlParameter("@Id", SqlDbType.Int, 32),
                new SqlParameter("@Guid", SqlDbType.NVarChar, 40),
                new SqlParameter("@Name", SqlDbType.NVarChar, 128),
                new SqlParameter("@Value", SqlDbType.NVarChar, 2560)
            };

            arrParams[0].Value = intId;
            arrParams[1].Value = strWebAppGuid;
            arrParams[2].Value = strName;
            arrParams[3].Value = strValue;

            String connectionString = RaltaFen.SQL.DBConnection.GetConnectionString(strWebAppGuid);
            if (WFUtility.IsWindowsAuthentication(connectionString))
            {
                using (DBImpersonator oDBImpersonator = new DBImpersonator(m_strUserName, m_strUserPassword, m_strUserDomain))
                {
                    oDBImpersonator.Impersonate();
                    intResult = SqlHelper.ExecuteNonQuery(connectionString, CommandType.StoredProcedure, strSP, arrParams);
                }
            }
            else
            {
                intResult = SqlHelper.ExecuteNonQuery(connectionString, CommandType.StoredProcedure, strSP, arrParams);
            }
            return intResult;
        }


        /// <summary>
        /// Removes a global entry by GUID and name. Nothing is returned, so the caller cannot see
        /// whether the name existed.
        /// </summary>
        private void DeleteGlobalConfig(string strName)
        {
            string strSP = "ws_DeleteGlobalConfigByName";

            SqlParameter[] arrParams = 
            {
                new SqlParameter("@Guid", SqlDbType.NVarChar, 40),
                new SqlParameter("@Name", SqlDbType.Xml, 128)
            };

            arrParams[0].Value = strWebAppGuid;
            arrParams[1].Value = strName;

            String connectionString = RaltaFen.SQL.DBConnection.GetConnectionString(strWebAppGuid);
            if (WFUtility.IsWindowsAuthentication(connectionString))
            {
                using (DBImpersonator oDBImpersonator = new DBImpersonator(m_strUserName, m_strUserPassword, m_strUserDomain))
                {
                    oDBImpersonator.Impersonate();
                    SqlHelper.ExecuteNonQuery(connectionString, CommandType.StoredProcedure, strSP, arrParams);
                }
            }
            else
            {
                SqlHelper.ExecuteNonQuery(connectionString, CommandType.StoredProcedure, strSP, arrParams);
            }
        }

        public Int32 AddLicenseKey(String strName, String strKey)
        {
            Int32 nResult = -1;

            SqlParameter[] arrParams = 
            {
                new SqlParameter("@hostname", SqlDbType.NVarChar, 512),
                new SqlParameter("@key", SqlDbType.NVarChar, 2048)
            };

            arrParams[0].Value = strName;
            arrParams[1].Value = strKey;

            String connectionString = RaltaFen.SQL.DBConnection.GetConnectionString(strWebAppGuid);
            if (WFUtility.IsWindowsAuthentication(connectionString))
            {
                using (DBImpersonator oDBImpersonator = new DBImpersonator(m_strUserName, m_strUserPassword, m_strUserDomain))
                {
                    oDBImpersonator.Impersonate();
                    nResult = SqlHelper.ExecuteNonQuery(connectionString, CommandType.StoredProcedure, "ws_InsertLicense", arrParams);
                }
            }
            else
            {
                nResult = SqlHelper.ExecuteNonQuery(connectionString, CommandType.StoredProcedure, "ws_InsertLicense", arrParams);
            }

            return nResult;
        }

        /// <summary>
        /// Lists all license rows through this application's connection. No filter is sent; the
        /// first table or null is returned.
        /// </summary>
        public DataTable GetLicenses()
        {
            DataSet dsTable = null;
            DataTable dt = null;

            String connectionString = RaltaFen.SQL.DBConnection.GetConnectionString(strWebAppGuid);
            if (WFUtility.IsWindowsAuthentication(connectionString))
            {
                using (DBImpersonator oDBImpersonator = new DBImpersonator(m_strUserName, m_strUserPassword, m_strUserDomain))
                {
                    oDBImpersonator.Impersonate();
                    dsTable = SqlHelper.ExecuteDataset(connectionString, CommandType.StoredProcedure, "ws_GetLicense");
                }
            }
            else
            {
                dsTable = SqlHelper.ExecuteDataset(connectionString, CommandType.StoredProcedure, "ws_GetLicense");
            }

            if (dsTable != null && dsTable.Tables.Count > 0)
            {
                dt = dsTable.Tables[0];
            }
            return dt;
        }

        /// <summary>
        /// Returns the Key column of the first row the host-name query yields. It returns an empty
        /// string when there is no DataSet, no table or no row. Any rows after the first are
        /// ignored.
        /// </summary>
        public string GetLicenseByHostName(string strHostName)
        {
            string retVal = string.Empty;
            DataSet dsTable = null;
            string strSP = "ws_GetLicenseOnHostName";

            SqlParameter[] arrParams = 
            {
                new SqlParameter("@hostname", SqlDbType.NVarChar, 512)
            };

            arrParams[0].Value = strHostName;

            String connectionString = RaltaFen.SQL.DBConnection.GetConnectionString(strWebAppGuid);
            if (WFUtility.IsWindowsAuthentication(connectionString))
            {
                using (DBImpersonator oDBImpersonator = new DBImpersonator(m_strUserName, m_strUserPassword, m_strUserDomain))
                {
                    oDBImpersonator.Impersonate();
                    dsTable = SqlHelper.ExecuteDataset(connectionString, CommandType.StoredProcedure, strSP, arrParams);
                }
            }
            else
            {
                dsTable = SqlHelper.ExecuteDataset(connectionString, CommandType.StoredProcedure, strSP, arrParams);
            }

            // The && operands are evaluated left to right and stop at the first false one, so
            // Tables[0] and Rows[0] are reached only after the checks before them succeed.
            if (dsTable != null && dsTable.Tables.Count > 0 && dsTable.Tables[0].Rows.Count > 0)
            {
                retVal = dsTable.Tables[0].Rows[0]["Key"].ToString();
            }
            return retVal;
        }

        /// <summary>
        /// Deletes by host name and returns the count ExecuteNonQuery reports, which lets the
        /// caller see whether anything was removed.
        /// </summary>
        public Int32 DeleteLicenseByHostName(string strHostName)
        {
            Int32 nResult = -1;
            string strSP = "ws_DeleteLicenseOnHostName";

            SqlParameter[] arrParams = 
            {
                new SqlParameter("@hostname", SqlDbType.NVarChar, 512)
            };

            arrParams[0].Value = strHostName;

            String connectionString = RaltaFen.SQL.DBConnection.GetConnectionString(strWebAppGuid);
            if (WFUtility.IsWindowsAuthentication(connectionString))
            {
                using (DBImpersonator oDBImpersonator = new DBImpersonator(m_strUserName, m_strUserPassword, m_strUserDomain))
                {
                    oDBImpersonator.Impersonate();
                    nResult = SqlHelper.ExecuteNonQuery(connectionString, CommandType.StoredProcedure, strSP, arrParams);
                }
            }
            else
            {
                nResult = SqlHelper.ExecuteNonQuery(connectionString, CommandType.StoredProcedure, strSP, arrParams);
            }
            return nResult;
        }

        public Int32 InsertSchedulerHistory(String pstrJobType, DateTime pstrStartDate, DateTime pstrCompletionDate, String pstrResult, String pstrComments, Guid pobjWebAppGuid, Int64 pintSvServiceId)
        {
            Int32 nResult = -1;
            SqlParameter[] arrParams = 
            {
                new SqlParameter("@JobType", SqlDbType.NVarChar, 128),
                new SqlParameter("@StartDate", SqlDbType.DateTime),
                new SqlParameter("@CompletedDate", SqlDbType.DateTime),
                new SqlParameter("@Result", SqlDbType.NVarChar, 50),
                new SqlParameter("@Comments", SqlDbType.NVarChar, 512),
                new SqlParameter("@WebAppGuid", SqlDbType.UniqueIdentifier),
                new SqlParameter("@SvServiceId", SqlDbType.BigInt)
            };

            arrParams[0].Value = pstrJobType;
            arrParams[1].Value = pstrStartDate;
            arrParams[2].Value = pstrCompletionDate;
            arrParams[3].Value = pstrResult;
            arrParams[4].Value = pstrComments;
            arrParams[5].Value = pobjWebAppGuid;
            arrParams[6].Value = pintSvServiceId;

            String connectionString = RaltaFen.SQL.DBConnection.GetConnectionString(strWebAppGuid);
            if (WFUtility.IsWindowsAuthentication(connectionString))
            {
                using (DBImpersonator oDBImpersonator = new DBImpersonator(m_strUserName, m_strUserPassword, m_strUserDomain))
                {
                    oDBImpersonator.Impersonate();
                    nResult = SqlHelper.ExecuteNonQuery(connectionString, CommandType.StoredProcedure, "ws_AddSchedulerHistory", arrParams);
                }
            }
            else
            {
                nResult = SqlHelper.ExecuteNonQuery(connectionString, CommandType.StoredProcedure, "ws_AddSchedulerHistory", arrParams);
            }

            return nResult;
        }

        public Int32 UpdateScheduledJob(Int64 plngID, Int32 pintStatus, DateTime pstrStartDate, string pstrXml, Int64 plngTimeStamp)
        {
            Int32 retVal = 2;
            SqlParameter[] arrParams = 
            {
                new SqlParameter("@id", SqlDbType.BigInt),
                new SqlParameter("@Status", SqlDbType.Int),
                new SqlParameter("@StartDate", SqlDbType.DateTime),
                new SqlParameter("@Xml", SqlDbType.NText),
                new SqlParameter("@version", SqlDbType.BigInt),
                new SqlParameter("@retvalue", SqlDbType.Int)
            };

            // The output direction has to be set before execution so that the procedure's value is
            // written back into arrParams[5] once the command completes.
            arrParams[5].Direction = ParameterDirection.Output;

            arrParams[0].Value = plngID;
            arrParams[1].Value = pintStatus;
            arrParams[2].Value = pstrStartDate;
            arrParams[3].Value = pstrXml;
            arrParams[4].Value = plngTimeStamp;

            String connectionString = RaltaFen.SQL.DBConnection.GetConnectionString(strWebAppGuid);
            if (WFUtility.IsWindowsAuthentication(connectionString))
            {
                using (DBImpersonator oDBImpersonator = new DBImpersonator(m_strUserName, m_strUserPassword, m_strUserDomain))
                {
                    oDBImpersonator.Impersonate();
                    SqlHelper.ExecuteNonQuery(connectionString, CommandType.StoredProcedure, "ws_UpdateScheduledJob", arrParams);
                }
            }
            else
            {
                SqlHelper.ExecuteNonQuery(connectionString, CommandType.StoredProcedure, "ws_UpdateScheduledJob", arrParams);
            }

            // Reached only after ExecuteNonQuery returns on either branch, outside the
            // impersonation scope, so both paths share this read of whatever the procedure placed
            // in @retvalue.
            retVal = Convert.ToInt32(arrParams[5].Value);
            return retVal;
        }

        /// <summary>
        /// Passes the sort column and direction to the procedure as parameters rather than building
        /// SQL text here. Which values are accepted is up to the procedure. Returns the first table
        /// or null.
        /// </summary>
        public DataTable GetScheduledJobs(String pstrSortKey, String pstrSortOrder)
        {
            DataSet dsTable = null;
            DataTable dt = null;

            SqlParameter sortKey = new SqlParameter("@SortBy", SqlDbType.NVarChar, 128);
            sortKey.Value = pstrSortKey;

            SqlParameter order = new SqlParameter("@SortOrder", SqlDbType.NVarChar, 50);
            order.Value = pstrSortOrder;

            String connectionString = RaltaFen.SQL.DBConnection.GetConnectionString(strWebAppGuid);
            if (WFUtility.IsWindowsAuthentication(connectionString))
            {
                using (DBImpersonator oDBImpersonator = new DBImpersonator(m_strUserName, m_strUserPassword, m_strUserDomain))
                {
                    oDBImpersonator.Impersonate();
                    dsTable = SqlHelper.ExecuteDataset(connectionString, CommandType.StoredProcedure, "ws_GetScheduledJobs", sortKey, order);
                }
            }
            else
            {
                dsTable = SqlHelper.ExecuteDataset(connectionString, CommandType.StoredProcedure, "ws_GetScheduledJobs", sortKey, order);
            }

            if (dsTable != null && dsTable.Tables.Count > 0)
            {
                dt = dsTable.Tables[0];
            }
            return dt;
        }
        /// <summary>
        /// Filters job history by job type and result and sorts by the given key and order. All
        /// four values travel as parameters, capped at 128, 50, 128 and 50 characters respectively.
        /// </summary>
        public DataTable GetJobHistoryOnSearch(String pstrJobType, String pstrResult, String pstrSortKey, String pstrSortOrder)
        {
            DataSet dsTable = null;
            DataTable dt = null;
            string strSP = "ws_GetSchedulerHistorySearch";

            SqlParameter sJobType = new SqlParameter("@JobType", SqlDbType.NVarChar, 128);
            sJobType.Value = pstrJobType;

            SqlParameter sResult = new SqlParameter("@Result", SqlDbType.NVarChar, 50);
            sResult.Value = pstrResult;

            SqlParameter sSortKey = new SqlParameter("@SortBy", SqlDbType.NVarChar, 128);
            sSortKey.Value = pstrSortKey;

            SqlParameter sSortOrder = new SqlParameter("@SortOrder", SqlDbType.NVarChar, 50);
            sSortOrder.Value = pstrSortOrder;

            String connectionString = RaltaFen.SQL.DBConnection.GetConnectionString(strWebAppGuid);
            if (WFUtility.IsWindowsAuthentication(connectionString))
            {
                using (DBImpersonator oDBImpersonator = new DBImpersonator(m_strUserName, m_strUserPassword, m_strUserDomain))
                {
                    oDBImpersonator.Impersonate();
                    dsTable = SqlHelper.ExecuteDataset(connectionString, CommandType.StoredProcedure, strSP, sJobType, sResult, sSortKey, sSortOrder);
                }
            }
            else
            {
                dsTable = SqlHelper.ExecuteDataset(connectionString, CommandType.StoredProcedure, strSP, sJobType, sResult, sSortKey, sSortOrder);
            }

            if (dsTable != null && dsTable.Tables.Count > 0)
            {
                dt = dsTable.Tables[0];
            }
            return dt;
        }

        /// <summary>
        /// Deletes scheduler history by completion date and returns the count reported by
        /// ExecuteNonQuery. The connection string is resolved before the parameter is built, and
        /// that order has no effect on the call.
        /// </summary>
        public Int32 ClearJobhistory(DateTime pDateTime)
        {
            Int32 nResults = -1;
            String connectionString = RaltaFen.SQL.DBConnection.GetConnectionString(strWebAppGuid);
            SqlParameter[] arrParams = 
            {
                new SqlParameter("@CompletedDate", SqlDbType.DateTime)
            };
            arrParams[0].Value = pDateTime;

            if (WFUtility.IsWindowsAuthentication(connectionString))
            {
                using (DBImpersonator oDBImpersonator = new DBImpersonator(m_strUserName, m_strUserPassword, m_strUserDomain))
                {
                    oDBImpersonator.Impersonate();
                    nResults = SqlHelper.ExecuteNonQuery(connectionString, CommandType.StoredProcedure, "ws_DeleteSchedulerHistory", arrParams);
                }
            }
            else
            {
                nResults = SqlHelper.ExecuteNonQuery(connectionString, CommandType.StoredProcedure, "ws_DeleteSchedulerHistory", arrParams);
            }

            return nResults;
        }

        public Int32 AddLogging(String theGuid, Boolean isCore, Boolean isTimer, Boolean isSVService, Boolean isSVAdm, Boolean isCA, String loggingLevel, Boolean logRetention, Boolean stackTrace, Boolean asyncLogging, String loggingClasses)
        {
            Int32 nResults = -1;
            SqlParameter[] arrParams = 
            {
                new SqlParameter("@Guid", SqlDbType.NVarChar, 40),
                new SqlParameter("@Core", SqlDbType.Bit),
                new SqlParameter("@Timer", SqlDbType.Bit),
                new SqlParameter("@SVService", SqlDbType.Bit),
                new SqlParameter("@SVAdm", SqlDbType.Bit),
                new SqlParameter("@CA", SqlDbType.Bit),
                new SqlParameter("@LoggingLevel", SqlDbType.NVarChar, 8),
                new SqlParameter("@LogRetention", SqlDbType.Bit),
                new SqlParameter("@StackTrace", SqlDbType.Bit),
                new SqlParameter("@AsyncLogging", SqlDbType.Bit),
                new SqlParameter("@LoggingClasses", SqlDbType.NVarChar)
            };

            arrParams[0].Value = theGuid;
            arrParams[1].Value = isCore;
            arrParams[2].Value = isTimer;
            arrParams[3].Value = isSVService;
            arrParams[4].Value = isSVAdm;
            arrParams[5].Value = isCA;
            arrParams[6].Value = loggingLevel;
            arrParams[7].Value = logRetention;
            arrParams[8].Value = stackTrace;
            arrParams[9].Value = asyncLogging;
            arrParams[10].Value = loggingClasses;

            String connectionString = RaltaFen.SQL.DBConnection.GetConnectionString(strWebAppGuid);
            if (WFUtility.IsWindowsAuthentication(connectionString))
            {
                using (DBImpersonator oDBImpersonator = new DBImpersonator(m_strUserName, m_strUserPassword, m_strUserDomain))
                {
                    oDBImpersonator.Impersonate();
                    nResults = SqlHelper.ExecuteNonQuery(connectionString, CommandType.StoredProcedure, "ws_InsertOrUpdateLogging", arrParams);
                }
            }
            else
            {
                nResults = SqlHelper.ExecuteNonQuery(connectionString, CommandType.StoredProcedure, "ws_InsertOrUpdateLogging", arrParams);
            }
            return nResults;
        }

        public DataTable GetLoggingByGuid(String theGuid)
        {
            DataTable dt = null;
            DataSet dsTable = null;
            string strSP = "ws_GetLogging";
            SqlParameter[] arrParams = 
            {
                new SqlParameter("@guid", SqlDbType.NVarChar, 512)
            };

            arrParams[0].Value = theGuid;

            String connectionString = RaltaFen.SQL.DBConnection.GetConnectionString(strWebAppGuid);
            if (WFUtility.IsWindowsAuthentication(connectionString))
            {
                using (DBImpersonator oDBImpersonator = new DBImpersonator(m_strUserName, m_strUserPassword, m_strUserDomain))
                {
                    oDBImpersonator.Impersonate();
                    dsTable = SqlHelper.ExecuteDataset(connectionString, CommandType.StoredProcedure, strSP, arrParams);
                }
            }
            else
            {
                dsTable = SqlHelper.ExecuteDataset(connectionString, CommandType.StoredProcedure, strSP, arrParams);
            }

            if (dsTable != null && dsTable.Tables.Count > 0)
            {
                dt = dsTable.Tables[0];
            }
            return dt;
        }
        
        /// <summary>
        /// Calls the data-usage procedure with no parameters and returns the first table, or null
        /// when nothing comes back.
        /// </summary>
        public DataTable GetDataUsageforTables()
        {
            DataTable dt = null;
            DataSet dsTable = null;
            string strSP = "ws_GetDataUsageforTables";

            String connectionString = RaltaFen.SQL.DBConnection.GetConnectionString(strWebAppGuid);
            if (WFUtility.IsWindowsAuthentication(connectionString))
            {
                using (DBImpersonator oDBImpersonator = new DBImpersonator(m_strUserName, m_strUserPassword, m_strUserDomain))
                {
                    oDBImpersonator.Impersonate();
                    dsTable = SqlHelper.ExecuteDataset(connectionString, CommandType.StoredProcedure, strSP);
                }
            }
            else
            {
                dsTable = SqlHelper.ExecuteDataset(connectionString, CommandType.StoredProcedure, strSP);
            }

            if (dsTable != null && dsTable.Tables.Count > 0)
            {
                dt = dsTable.Tables[0];
            }
            return dt;
        }

        /// <summary>
        /// Returns the whole DataSet, possibly with several result sets, or null if SqlHelper
        /// returned none. Picking the right table is left to the caller.
        /// </summary>
        public DataSet GetInactiveAndObsoleteSolutionsCount()
        {
            DataSet dsTable = null;
            string strSP = "ws_GetInactiveAndObsoleteSolutionsCount";

            string connectionString = RaltaFen.SQL.DBConnection.GetConnectionString(strWebAppGuid);
            if (WFUtility.IsWindowsAuthentication(connectionString))
            {
                using (DBImpersonator oDBImpersonator = new DBImpersonator(m_strUserName, m_strUserPassword, m_strUserDomain))
                {
                    oDBImpersonator.Impersonate();
                    dsTable = SqlHelper.ExecuteDataset(connectionString, CommandType.StoredProcedure, strSP);
                }
            }
            else
            {
                dsTable = SqlHelper.ExecuteDataset(connectionString, CommandType.StoredProcedure, strSP);
            }

            return dsTable;
        }
    }
}
