/*
 * Finishes loading a query after its XML has been read into the DataSet mdsShuttleQuery. Older
 * files are upgraded by adding any missing newer columns with default values. The header, run
 * info, advance run info and visual data tables are then wrapped in their object models, and the
 * result writer is chosen. The engine version is set from whether field details or visual data are
 * present. Join info for multi-table queries is loaded, or rebuilt and written back to the file.
 * Two helpers check whether the query file can be written and build the run-log record for a
 * finished run.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Data;
using System.Windows.Forms;
using System.IO;
using System.IO.Compression;

using AppOptionDefaults = Talberen.Athena.AthenaEngine.AppOptions.ApplicationOptions;
using log4net;

namespace Talberen.Athena.AthenaEngine
{
    public partial class AthenaQuery
    {
        #region "Read, Write Methods"

        /// <summary>
        /// Order matters throughout: tables must be upgraded before their wrappers are built, and
        /// MobjHeader must exist before any step that reads QueryType.
        /// </summary>
        private void PerformPostReadXMLOperations()
        {
            InitalizeShuttleQueryTable();

            mdtHeader = mdsShuttleQuery.Tables[ShuttleQueryTableName.Header.ToString()];
            // mdtRunInfo is the DataSet's own table, so columns added to it below change the
            // DataSet itself, unlike the copies made for AdvanceRunInfo and Header.
            mdtRunInfo = mdsShuttleQuery.Tables[ShuttleQueryTableName.RunInfo.ToString()];

            // A copy is needed only if at least one of the eight newer columns is absent; a file
            // that already has them all keeps the DataSet's table as it is.
            if (!mdsShuttleQuery.Tables[ShuttleQueryTableName.AdvanceRunInfo.ToString()].Columns.Contains(AdvanceRunInfoFields.WriteHeader.ToString()) ||
                 !mdsShuttleQuery.Tables[ShuttleQueryTableName.AdvanceRunInfo.ToString()].Columns.Contains(AdvanceRunInfoFields.WriteExpression.ToString()) ||
                 !mdsShuttleQuery.Tables[ShuttleQueryTableName.AdvanceRunInfo.ToString()].Columns.Contains(AdvanceRunInfoFields.WriteTraceOfRun.ToString()) ||
                 !mdsShuttleQuery.Tables[ShuttleQueryTableName.AdvanceRunInfo.ToString()].Columns.Contains(AdvanceRunInfoFields.AdaptiveQueryThrottling.ToString()) ||
                 !mdsShuttleQuery.Tables[ShuttleQueryTableName.AdvanceRunInfo.ToString()].Columns.Contains(AdvanceRunInfoFields.QueryLinked.ToString()) ||
                 !mdsShuttleQuery.Tables[ShuttleQueryTableName.AdvanceRunInfo.ToString()].Columns.Contains(AdvanceRunInfoFields.LinkedQryPath.ToString()) ||
                 !mdsShuttleQuery.Tables[ShuttleQueryTableName.AdvanceRunInfo.ToString()].Columns.Contains(AdvanceRunInfoFields.DataCarryOptions.ToString()) ||
                 !mdsShuttleQuery.Tables[ShuttleQueryTableName.AdvanceRunInfo.ToString()].Columns.Contains(AdvanceRunInfoFields.WFMBackgroundRun.ToString()))
            {
                // Clone copies only the schema and ImportRow copies each row with its values. dt
                // is never added to mdsShuttleQuery, so the DataSet keeps its original table while
                // mdtAdvanceRunInfo points at the copy.
                DataTable dt = mdsShuttleQuery.Tables[ShuttleQueryTableName.AdvanceRunInfo.ToString()].Clone();
                foreach (DataRow dr in mdsShuttleQuery.Tables[ShuttleQueryTableName.AdvanceRunInfo.ToString()].Rows)
                {
                    dt.ImportRow(dr);
                }

                if (!mdsShuttleQuery.Tables[ShuttleQueryTableName.AdvanceRunInfo.ToString()].Columns.Contains(AdvanceRunInfoFields.WriteHeader.ToString()))
                {
                    // No default is written here, so existing rows hold DBNull in the new column.
                    dt.Columns.Add(AdvanceRunInfoFields.WriteHeader.ToString());
                }
                if (!mdsShuttleQuery.Tables[ShuttleQueryTableName.AdvanceRunInfo.ToString()].Columns.Contains(AdvanceRunInfoFields.WriteTraceOfRun.ToString()))
                {
                    dt.Columns.Add(AdvanceRunInfoFields.WriteTraceOfRun.ToString());
                    // Defaults go into Rows[0] only, so the table is expected to hold at least one
                    // row.
                    dt.Rows[0][AdvanceRunInfoFields.WriteTraceOfRun.ToString()] = false;
                }
                if (!mdsShuttleQuery.Tables[ShuttleQueryTableName.AdvanceRunInfo.ToString()].Columns.Contains(AdvanceRunInfoFields.WriteExpression.ToString()))
                {
                    dt.Columns.Add(AdvanceRunInfoFields.WriteExpression.ToString());
                    // A column added without a type is a string column, so true is stored as the
                    // text "True".
                    dt.Rows[0][AdvanceRunInfoFields.WriteExpression.ToString()] = true;
                }
                if (!mdsShuttleQuery.Tables[ShuttleQueryTableName.AdvanceRunInfo.ToString()].Columns.Contains(AdvanceRunInfoFields.AdaptiveQueryThrottling.ToString()))
                {
                    dt.Columns.Add(AdvanceRunInfoFields.AdaptiveQueryThrottling.ToString());
                    dt.Rows[0][AdvanceRunInfoFields.AdaptiveQueryThrottling.ToString()] = true;
                }
                if (!mdsShuttleQuery.Tables[ShuttleQueryTableName.AdvanceRunInfo.ToString()].Columns.Contains(AdvanceRunInfoFields.QueryLinked.ToString()))
                {
                    // QueryLinked, LinkedQryPath, DataCarryOptions and WFMBackgroundRun get
                    // explicit types, so their defaults keep those types rather than becoming
                    // text.
                    dt.Columns.Add(AdvanceRunInfoFields.QueryLinked.ToString(), typeof(bool));
                    dt.Rows[0][AdvanceRunInfoFields.QueryLinked.ToString()] = false;
                }
                if (!mdsShuttleQuery.Tables[ShuttleQueryTableName.AdvanceRunInfo.ToString()].Columns.Contains(AdvanceRunInfoFields.LinkedQryPath.ToString()))
                {
                    dt.Columns.Add(AdvanceRunInfoFields.LinkedQryPath.ToString(), typeof(string));
                    dt.Rows[0][AdvanceRunInfoFields.LinkedQryPath.ToString()] = string.Empty;
                }
                if (!mdsShuttleQuery.Tables[ShuttleQueryTableName.AdvanceRunInfo.ToString()].Columns.Contains(AdvanceRunInfoFields.DataCarryOptions.ToString()))
                {
                    dt.Columns.Add(AdvanceRunInfoFields.DataCarryOptions.ToString(), typeof(int));
                    dt.Rows[0][AdvanceRunInfoFields.DataCarryOptions.ToString()] = 0; //non
                }
                if (!mdsShuttleQuery.Tables[ShuttleQueryTableName.AdvanceRunInfo.ToString()].Columns.Contains(AdvanceRunInfoFields.WFMBackgroundRun.ToString()))
                {
                    dt.Columns.Add(AdvanceRunInfoFields.WFMBackgroundRun.ToString(), typeof(bool));
                    dt.Rows[0][AdvanceRunInfoFields.WFMBackgroundRun.ToString()] = false;
                }

                // From here on, the upgraded copy, not the DataSet table, backs the advance run
                // info.
                mdtAdvanceRunInfo = dt;
            }
            else
            {
                mdtAdvanceRunInfo = mdsShuttleQuery.Tables[ShuttleQueryTableName.AdvanceRunInfo.ToString()];
            }

            // Same copy-and-upgrade approach for the header, so the Header object is always built
            // on a table that has both QuerySAPType and QueryType.
            if (!mdsShuttleQuery.Tables[ShuttleQueryTableName.Header.ToString()].Columns.Contains(HeaderFields.QuerySAPType.ToString()) ||
                !mdsShuttleQuery.Tables[ShuttleQueryTableName.Header.ToString()].Columns.Contains(HeaderFields.QueryType.ToString()))
            {
                DataTable dt = mdsShuttleQuery.Tables[ShuttleQueryTableName.Header.ToString()].Clone();
                foreach (DataRow dr in mdsShuttleQuery.Tables[ShuttleQueryTableName.Header.ToString()].Rows)
                {
                    dt.ImportRow(dr);
                }

                if (!mdsShuttleQuery.Tables[ShuttleQueryTableName.Header.ToString()].Columns.Contains(HeaderFields.QuerySAPType.ToString()))
                {
                    // These two columns are left empty; QuerySAPType is filled with a default
                    // further down.
                    dt.Columns.Add(HeaderFields.QuerySAPType.ToString());
                }
                if (!mdsShuttleQuery.Tables[ShuttleQueryTableName.Header.ToString()].Columns.Contains(HeaderFields.QueryType.ToString()))
                {
                    dt.Columns.Add(HeaderFields.QueryType.ToString());
                }

                mdtHeader = dt;
            }
            else
            {
                mdtHeader = mdsShuttleQuery.Tables[ShuttleQueryTableName.Header.ToString()];
            }


            // Built before the RunInfo upgrade because the JoinType default below depends on
            // MobjHeader.QueryType.
            MobjHeader = new Talberen.Athena.AthenaEngine.ShuttleQuery.Header(ref mdtHeader);

            // RunInfo columns are added in place. Every default goes into Rows[0], so the table
            // must already hold a row.
            if (!mdsShuttleQuery.Tables[ShuttleQueryTableName.RunInfo.ToString()].Columns.Contains(RunInfoFields.DirectExecutionSupported.ToString()))
            {
                mdtRunInfo.Columns.Add(RunInfoFields.DirectExecutionSupported.ToString(), typeof(bool));
                mdtRunInfo.Rows[0][RunInfoFields.DirectExecutionSupported.ToString()] = false;
            }
            if (!mdsShuttleQuery.Tables[ShuttleQueryTableName.RunInfo.ToString()].Columns.Contains(RunInfoFields.MismatchFieldInQuery.ToString()))
            {
                mdtRunInfo.Columns.Add(RunInfoFields.MismatchFieldInQuery.ToString(), typeof(bool));
                mdtRunInfo.Rows[0][RunInfoFields.MismatchFieldInQuery.ToString()] = false;
            }

            if (!mdsShuttleQuery.Tables[ShuttleQueryTableName.RunInfo.ToString()].Columns.Contains(RunInfoFields.JoinType.ToString()))
            {
                // JoinType gets a value only for Table queries: None for a single table, Inner
                // otherwise. For other query types, the new column stays DBNull.
                mdtRunInfo.Columns.Add(RunInfoFields.JoinType.ToString(), typeof(int));
                //Make default to inner for backwards compatibility
                if (MobjHeader.QueryType.Equals(ShuttleQuery.QueryDatasourceType.Table))
                {
                    // The cast expects IsSingleTableQuery to be present and non-null in the first
                    // row.
                    if ((bool)mdtRunInfo.Rows[0][RunInfoFields.IsSingleTableQuery.ToString()])
                    {
                        mdtRunInfo.Rows[0][RunInfoFields.JoinType.ToString()] = Talberen.Athena.AthenaEngine.ShuttleQuery.JoinType.None;
                    }
                    else
                    {
                        mdtRunInfo.Rows[0][RunInfoFields.JoinType.ToString()] = Talberen.Athena.AthenaEngine.ShuttleQuery.JoinType.Inner;
                    }
                }
            }

            if (!mdsShuttleQuery.Tables[ShuttleQueryTableName.RunInfo.ToString()].Columns.Contains(RunInfoFields.LeftTableFields.ToString()))
            {
                // An empty list is stored instead of DBNull, so readers of this column get a list
                // object.
                mdtRunInfo.Columns.Add(RunInfoFields.LeftTableFields.ToString(), typeof(List<string>));
                mdtRunInfo.Rows[0][RunInfoFields.LeftTableFields.ToString()] = new List<string>();
            }

            if (!mdsShuttleQuery.Tables[ShuttleQueryTableName.RunInfo.ToString()].Columns.Contains(RunInfoFields.IsAliasTableQuery.ToString()))
            {
                mdtRunInfo.Columns.Add(RunInfoFields.IsAliasTableQuery.ToString(), typeof(bool));
                mdtRunInfo.Rows[0][RunInfoFields.IsAliasTableQuery.ToString()] = false;
            }

            if (!mdsShuttleQuery.Tables[ShuttleQueryTableName.RunInfo.ToString()].Columns.Contains(RunInfoFields.TablesUsed.ToString()))
            {
                mdtRunInfo.Columns.Add(RunInfoFields.TablesUsed.ToString(), typeof(string));
                // Older files start with an empty TablesUsed, which lets the visual-data table
                // list fill it in below.
                mdtRunInfo.Rows[0][RunInfoFields.TablesUsed.ToString()] = string.Empty;
            }
            if (!mdsShuttleQuery.Tables[ShuttleQueryTableName.RunInfo.ToString()].Columns.Contains(RunInfoFields.WebPublishSupported.ToString()))
            {
                mdtRunInfo.Columns.Add(RunInfoFields.WebPublishSupported.ToString(), typeof(bool));
                mdtRunInfo.Rows[0][RunInfoFields.WebPublishSupported.ToString()] = true;
            }

            // Runs only after every RunInfo column above exists, so the run-info object sees the
            // full schema. The object is chosen by the header's QueryType.
            MobjRunInfo = Talberen.Athena.AthenaEngine.ShuttleQuery.RunInfo.GetRunInfoTypeObject(MobjHeader.QueryType, ref mdtRunInfo, false);
            MobjAdvanceRunInfo = new Talberen.Athena.AthenaEngine.ShuttleQuery.AdvanceRunInfo(ref mdtAdvanceRunInfo);

            // Covers files whose QuerySAPType column was just added, or saved empty; these default
            // to SAP ECC.
            if (string.IsNullOrEmpty(MobjHeader.QuerySAPType))
            {
                MobjHeader.QuerySAPType = Talberen.Common.SapConnectorApi.SAPSystemTypes.SAP_ECC.ToString();
            }

            if (MenumAppEdition != AppEdition.querySHUTTLERunAddIn2007 || MenumAppEdition != AppEdition.querySHUTTLERunAddIn2003 || MenumAppEdition != AppEdition.querySHUTTLEServerRunner)
            {
                // Tables[name] gives null when the DataSet has no such table, and the null checks
                // on mdtVisualData further down depend on that.
                mdtVisualData = mdsShuttleQuery.Tables[ShuttleQueryTableName.VisualData.ToString()];
                MobjVisualData = new Talberen.Athena.AthenaEngine.ShuttleQuery.VisualData(ref mdtVisualData);
            }

            if (mdtVisualData != null && string.IsNullOrEmpty(MobjRunInfo.TablesUsed))
            {
                // For example, a file saved with an empty TablesUsed takes the table list recorded
                // in its visual data.
                MobjRunInfo.TablesUsed = MobjVisualData.TableList;
            }


            // IndexOf returns -1 when the table is absent, so the mapper upgrade runs only for
            // files that have mapper data.
            if (mdsShuttleQuery.Tables.IndexOf(ShuttleQueryTableName.MapperData.ToString()) > -1)
            {
                MdtMapperData = mdsShuttleQuery.Tables[ShuttleQueryTableName.MapperData.ToString()];
                if (!MdtMapperData.Columns.Contains(MapperDataFields.ExcelExpression.ToString()))
                {
                    MdtMapperData.Columns.Add(MapperDataFields.ExcelExpression.ToString(), typeof(string));
                }
                if (!MdtMapperData.Columns.Contains(MapperDataFields.RowKey.ToString()))
                {
                    MdtMapperData.Columns.Add(MapperDataFields.RowKey.ToString(), typeof(string));
                }
                if (!MdtMapperData.Columns.Contains(MapperDataFields.EvaluatedColumn.ToString()))
                {
                    MdtMapperData.Columns.Add(MapperDataFields.EvaluatedColumn.ToString(), typeof(string));
                }
                if (!MdtMapperData.Columns.Contains(MapperDataFields.Sorting.ToString()))
                {
                    // Every existing row is set to false so no mapper row is left with DBNull in
                    // the new Sorting column. SortType and ClearEvaluatedColumn below follow the
                    // same pattern.
                    MdtMapperData.Columns.Add(MapperDataFields.Sorting.ToString(), typeof(bool));
                    foreach (DataRow dr in MdtMapperData.Rows)
                    {
                        dr[MapperDataFields.Sorting.ToString()] = false;
                    }
                }

                if (!MdtMapperData.Columns.Contains(MapperDataFields.SortType.ToString()))
                {
                    // The column is typed with the SortType enum, and existing rows get
                    // SortType.None.
                    MdtMapperData.Columns.Add(MapperDataFields.SortType.ToString(), typeof(Talberen.Athena.AthenaEngine.QueryFieldList.SortType));
                    foreach (DataRow dr in MdtMapperData.Rows)
                    {
                        dr[MapperDataFields.SortType.ToString()] = Talberen.Athena.AthenaEngine.QueryFieldList.SortType.None;
                    }
                }

                if (!MdtMapperData.Columns.Contains(MapperDataFields.ClearEvaluatedColumn.ToString()))
                {
                    MdtMapperData.Columns.Add(MapperDataFields.ClearEvaluatedColumn.ToString(), typeof(bool));
                    foreach (DataRow dr in MdtMapperData.Rows)
                    {
                        dr[MapperDataFields.ClearEvaluatedColumn.ToString()] = false;
                    }
                }
                if (!MdtMapperData.Columns.Contains(MapperDataFields.Sorting.ToString()))
                {
                    MdtMapperData.Columns.Add(MapperDataFields.Sorting.ToString(), typeof(bool));
                    foreach (DataRow dr in MdtMapperData.Rows)
                    {
                        dr[MapperDataFields.ClearEvaluatedColumn.ToString()] = false;
                    }
                }
                if (!MdtMapperData.Columns.Contains(MapperDataFields.EvaluatedColumnDescription.ToString()))
                {
                    MdtMapperData.Columns.Add(MapperDataFields.EvaluatedColumnDescription.ToString(), typeof(string));
                    
                }
            }

           // Reset before the password check, so loading a query without a password clears any
           // earlier protected state.
           _isQueryProtected = false;
            
            #region "Check For Query Passoword"

            string strTemp;
            // Trim makes a password of only spaces count as no password.
            strTemp = MobjHeader.Password.Trim();
            if (strTemp.Length > 0)
            {
                _isQueryProtected = true;
            }
            #endregion

            #region "Result Writer Info Population"
            if (mdtRunInfo.Columns.IndexOf(RunInfoFields.ResultWriterType.ToString()) > -1)
            {
                if (mdtRunInfo.Rows[0][RunInfoFields.ResultWriterType.ToString()] != null || mdtRunInfo.Rows[0][RunInfoFields.ResultWriterType.ToString()] == DBNull.Value)
                {
                    // ToUpper makes the match case-insensitive, so a stored "ExcelWriter" selects
                    // the EXCELWRITER case. Any unknown name leaves MobjResultWriter null.
                    switch (mdtRunInfo.Rows[0][RunInfoFields.ResultWriterType.ToString()].ToString().ToUpper())
                    {
                        case "ACCESSWRITER":
                            MobjResultWriter = Talberen.Athena.AthenaEngine.QueryResultWriter.ResultWriter.GetReportTypeObject(Talberen.Athena.AthenaEngine.QueryResultWriter.ResultWriterType.Access);
                            break;
                        case "EXCELWRITER":
                            // The same stored type maps to different writers: the Server edition
                            // gets ExcelSpreadSheet, and every other edition gets Excel.
                            if (_menumAppEdition == AppEdition.querySHUTTLEServer)
                            {
                                MobjResultWriter = Talberen.Athena.AthenaEngine.QueryResultWriter.ResultWriter.GetReportTypeObject(Talberen.Athena.AthenaEngine.QueryResultWriter.ResultWriterType.ExcelSpreadSheet);
                            }
                            else
                            {
                                MobjResultWriter = Talberen.Athena.AthenaEngine.QueryResultWriter.ResultWriter.GetReportTypeObject(Talberen.Athena.AthenaEngine.QueryResultWriter.ResultWriterType.Excel);
                            }
                            break;
                        case "TEXTWRITER":
                            MobjResultWriter = Talberen.Athena.AthenaEngine.QueryResultWriter.ResultWriter.GetReportTypeObject(Talberen.Athena.AthenaEngine.QueryResultWriter.ResultWriterType.Text);
                            break;
                        case "XMLWRITER":
                            MobjResultWriter = Talberen.Athena.AthenaEngine.QueryResultWriter.ResultWriter.GetReportTypeObject(Talberen.Athena.AthenaEngine.QueryResultWriter.ResultWriterType.XML);
                            break;
                        case "SQLSERVERWRITER":
                            MobjResultWriter = Talberen.Athena.AthenaEngine.QueryResultWriter.ResultWriter.GetReportTypeObject(Talberen.Athena.AthenaEngine.QueryResultWriter.ResultWriterType.SqlServer);
                            break;
                        case "SHAREPOINTLISTWRITER":
                            MobjResultWriter = Talberen.Athena.AthenaEngine.QueryResultWriter.ResultWriter.GetReportTypeObject(Talberen.Athena.AthenaEngine.QueryResultWriter.ResultWriterType.SharePointList);
                            break;
                        default:
                            MobjResultWriter = null;
                            break;
                    }

                    // Writer settings are optional. They are applied only when the
                    // ResultWriterData table exists and a writer was chosen above.
                    if (mdsShuttleQuery.Tables.IndexOf(ShuttleQueryTableName.ResultWriterData.ToString()) > -1)
                    {
                            if (MobjResultWriter != null)
                            {

                                MobjResultWriter.PopulateWriterProperty(mdsShuttleQuery.Tables[ShuttleQueryTableName.ResultWriterData.ToString()]);
                            }
                    }
                }
            }
            #endregion

            // A file without deleted-join info gets a fresh table, and the DataSet carries it from
            // then on. Otherwise, the stored table is used.
            if (!mdsShuttleQuery.Tables.Contains(ShuttleQueryTableName.DeletedJoinsInfo.ToString()))
            {
                InitializeDeletedJoinsTable();
                mdsShuttleQuery.Tables.Add(MdtDeletedJoinsInfo);
            }
            else
            {
                MdtDeletedJoinsInfo = mdsShuttleQuery.Tables[ShuttleQueryTableName.DeletedJoinsInfo.ToString()];
            }

            #region For 10000
            // Which source is present decides the version: QueryFieldDetails or visual data gives
            // qs10000, and neither gives qs6200.
            if (mdsShuttleQuery.Tables.Contains(ShuttleQueryTableName.QueryFieldDetails.ToString()) )
            {
                // READ FLD data
                _mobjQueryFieldList.PopulateFieldList(mdsShuttleQuery.Tables[ShuttleQueryTableName.QueryFieldDetails.ToString()], MobjHeader.QueryType);
                _mobjQueryFieldList.PopulateMapperDataTable(_mdtMapperData);
                // 10000
                _enumAthenaEnginerVer = AthenaEngineVersion.qs10000;
            }
            else
            {
                if (MobjVisualData != null && mdtVisualData != null)
                {
                    // Without field details, the field list is built from the visual-data metadata
                    // and SQL layout, and mapper data is then synced to it.
                    OnConvertVisualDataIntoFieldList(MobjVisualData.QBMetaDataInfo, MobjVisualData.SqlLayout);
                    _enumAthenaEnginerVer = AthenaEngineVersion.qs10000;
                    if (_mobjQueryFieldList != null && _mobjQueryFieldList.ListOfFields != null)
                    {
                        _mobjQueryFieldList.SyncMapperDataToFieldList(_mdtMapperData,true);
                    }
                }
                else
                {
                    // With neither field details nor visual data, the query is treated as the
                    // older qs6200 format.
                    _enumAthenaEnginerVer = AthenaEngineVersion.qs6200;
                }
            }
            #endregion

            // Clears any run-time field list, so no fields from an earlier run are carried into
            // this loaded query.
            if (MobjFieldList.RunTimeListOfFields != null) MobjFieldList.RunTimeListOfFields = null;

            // The run-time variables table is taken from the run-info object built above.
            MdtRunTimeVariable = MobjRunInfo.RunTimeVariables;

            #region "Populate Infoset QueryNonOutputData"
            // Only InfoSet queries need the QueryNonOutputData table. It is created and added when
            // missing, or reused when present.
            if (MobjHeader.QueryType.Equals(ShuttleQuery.QueryDatasourceType.InfoSetQuery))
            {
                if (!mdsShuttleQuery.Tables.Contains(ShuttleQueryTableName.QueryNonOutputData.ToString()))
                {
                    InitializeNonOutputDataTableForInfoset();
                    mdsShuttleQuery.Tables.Add(_mdtQueryNonOutputData);
                }
                else
                {
                    _mdtQueryNonOutputData = mdsShuttleQuery.Tables[ShuttleQueryTableName.QueryNonOutputData.ToString()];
                }
            }
            #endregion

            // Only Table queries that join several tables need join info.
            if ((MobjHeader.QueryType == ShuttleQuery.QueryDatasourceType.Table) && (!MobjRunInfo.IsSingleTableQuery))
            {
                if (mdsShuttleQuery.Tables.Contains(ShuttleQueryTableName.JoinInfo.ToString()))
                {
                    // When the file stores join info, it is loaded directly.
                    _mobjVisualInfo.PopulateJoinInfo(mdsShuttleQuery.Tables[ShuttleQueryTableName.JoinInfo.ToString()]);
                }
                else if (MenumAppEdition == AppEdition.querySHUTTLERunAddIn2007 || MenumAppEdition == AppEdition.querySHUTTLERun)
                {
                    // Otherwise, join info is rebuilt from visual data only in the RunAddIn2007
                    // and Run editions, when the last run type was QUERY and a file name is known.
                    if (AppOptions.ApplicationOptions.Instance.ApplicationDefault.LastRunAsAppType == RunAsAppType.QUERY && !string.IsNullOrEmpty(_qryFileName))
                    {
                        OnExtractJoinInfoFromVisualData(MobjVisualData.QBMetaDataInfo, MobjVisualData.SqlLayout);
                        // The rebuilt join info is saved back into the query file, and the file is
                        // signed only after that write, so the signature follows the saved
                        // content.
                        this.Save(_qryFileName);
                        DigitalSignature.Signatures.SigningXML(_qryFileName);
                    }
                }
            }
        }

        /// <summary>
        /// Sets _isReadOnly when the file has the read-only attribute, or when an access rule
        /// naming the current user denies write.
        /// </summary>
        private void CheckIfReadOnly(string pstrQueryFilePath)
        {
            System.IO.FileInfo otempFileInfo;
            System.Security.AccessControl.FileSecurity oFileSecurity;
            System.Security.AccessControl.AuthorizationRuleCollection oAuthorizationRuleCollection;
            System.Security.Principal.WindowsIdentity currentUser;
            System.Security.AccessControl.FileSystemAccessRule oFileSystemAccessRule;

            otempFileInfo = new System.IO.FileInfo(pstrQueryFilePath);
            // Reset first, so an earlier file's state never carries over to this check.
            _isReadOnly = false;

            if (otempFileInfo.IsReadOnly)
            {
                _isReadOnly = true;

            }
            try
            {
                oFileSecurity = System.IO.File.GetAccessControl(pstrQueryFilePath);
            }
            catch (PlatformNotSupportedException)
            {
                // Windows access rules are not there to read on other systems: the file's
                // read-only attribute alone decides.
                return;
            }
            // Explicit and inherited rules are both read, with identities given as account names,
            // so they can be compared with the current user's name.
            oAuthorizationRuleCollection = oFileSecurity.GetAccessRules(true, true, typeof(System.Security.Principal.NTAccount));
            currentUser = System.Security.Principal.WindowsIdentity.GetCurrent();
            //' This will tell us if the user has been denied any rights to write to the file
            foreach (System.Security.AccessControl.FileSystemAccessRule oFileSystemAccessRule_loopVariable in oAuthorizationRuleCollection)
            {
                oFileSystemAccessRule = oFileSystemAccessRule_loopVariable;
                // The comparison ignores case. Only rules naming the user's own account count, not
                // group rules. The rule must deny all the bits that make up
                // FileSystemRights.Write.
                if ((oFileSystemAccessRule.IdentityReference.Value.ToUpper() == currentUser.Name.ToUpper() && (oFileSystemAccessRule.AccessControlType == System.Security.AccessControl.AccessControlType.Deny) && ((oFileSystemAccessRule.FileSystemRights & System.Security.AccessControl.FileSystemRights.Write) == System.Security.AccessControl.FileSystemRights.Write)))
                {
                    _isReadOnly = true;
                }
            }
        }
        #endregion

        #region "Result Log Related"
        /// <summary>
        /// Builds the record for one completed run from the connector, start time and row count.
        /// Status and Message are always set to success values here.
        /// </summary>
        private RunLogInfoStruct GetRunLogInfoStruct(Talberen.Common.SapConnectorApi.SapConnector pobjConnector, DateTime dtmStartTime, int intRowCount)
        {
            RunLogInfoStruct structRunLogInfo = default(RunLogInfoStruct);
            // The duration is measured from dtmStartTime to now at the moment this method is
            // called.
            System.TimeSpan timespanDuration = ParseTimeSpan(DateTime.Now.Subtract(dtmStartTime));
            int intSAPClient = 0;
            System.Text.StringBuilder sbOutputfields = new System.Text.StringBuilder();
            System.Text.StringBuilder sbSelectionfields = new System.Text.StringBuilder();

            if (MenumAppEdition.Equals(AppEdition.querySHUTTLEServer))
            {
                // The Server edition logs the name of the script being run, and other editions log
                // the query file name.
                structRunLogInfo.QueryFileName = this.ServerRunner.QueryAutoPost.ScriptInfo[this.ServerRunner.ScriptIndex].ScriptName;
            }
            else
            {
                structRunLogInfo.QueryFileName = QryFileName;
            }
            if (pobjConnector != null)
            {
                // For example, a client "100" becomes 100. A value that does not parse leaves 0,
                // which is also what is logged when there is no connector.
                int.TryParse(pobjConnector.Client, out intSAPClient);
                structRunLogInfo.UserName = pobjConnector.UserName;
                structRunLogInfo.SAPSystem = pobjConnector.SystemName;
            }
            //Get the Selected Fields for output and selection
            structRunLogInfo.DateTimeOfRun = dtmStartTime;
            structRunLogInfo.NumberOfRecords = intRowCount;

            /// set runinfo table in query header and visual data tab is removed so it would always be blank.
            /// need to reference from query file header.
            /// 
            if (mdtVisualData == null)
            {
                // Without a visual-data table, the run info's TablesUsed is logged. Otherwise, the
                // visual data's table list is logged.
                structRunLogInfo.TablesUsed = _mobjRunInfo.TablesUsed;
            }
            else
            {
                structRunLogInfo.TablesUsed = _mobjVisualData.TableList;
            }

            if (MobjFieldList.ListOfFields != null)
            {
                int i, intCount;
                // One pass over the fields collects output fields and selection fields separately.
                // A field can appear in both lists.
                for (intCount = MobjFieldList.ListOfFields.Count, i = 0; i < intCount; i++)
                {
                    if (MobjFieldList.ListOfFields[i].Output == true)
                    {
                        sbOutputfields.Append(MobjFieldList.ListOfFields[i].TechnicalName);
                        sbOutputfields.Append(", ");
                    }

                    if (MobjFieldList.ListOfFields[i].Criteria == true)
                    {
                        sbSelectionfields.Append(MobjFieldList.ListOfFields[i].TechnicalName);
                        sbSelectionfields.Append(", ");
                    }
                }
                // Removes the trailing ", ". For example, "F1, F2, " becomes "F1, F2", and an
                // empty builder is left unchanged.
                if (sbOutputfields.Length > 2)
                {
                    sbOutputfields.Remove(sbOutputfields.Length - 2, 2);
                }
                if (sbSelectionfields.Length > 2)
                {
                    sbSelectionfields.Remove(sbSelectionfields.Length - 2, 2);
                }
            }

            structRunLogInfo.OutputFields = sbOutputfields.ToString();
            structRunLogInfo.SelectionFields = sbSelectionfields.ToString();

            structRunLogInfo.TimeToExecute = timespanDuration;
            structRunLogInfo.Client = intSAPClient;
            structRunLogInfo.Status = true;
            structRunLogInfo.Message = "Run";

            //Special Handling of Result Writers for file names
            if (MobjResultWriter is Talberen.Athena.AthenaEngine.QueryResultWriter.SqlServerWriter)
            {
                // For the SQL Server writer, ResultFileName is parsed as a connection string. For
                // example, server "srv", catalog "db" and destination "T" are logged as
                // "srv.db.T".
                System.Data.SqlClient.SqlConnectionStringBuilder sbSQLConn = new System.Data.SqlClient.SqlConnectionStringBuilder(MobjResultWriter.ResultFileName);
                structRunLogInfo.OutputFileName = sbSQLConn.DataSource + "." + sbSQLConn.InitialCatalog + "." + MobjResultWriter.ResultDestination;
            }
            else if (MobjResultWriter is Talberen.Athena.AthenaEngine.QueryResultWriter.SharePointListWriter)
            {
                var objSPListWriter = MobjResultWriter as Talberen.Athena.AthenaEngine.QueryResultWriter.SharePointListWriter;
                // For the SharePoint list writer, the list view URL is logged as the output name.
                structRunLogInfo.OutputFileName = objSPListWriter.ListViewURL;
            }
            else
            {
                // Every other writer logs its ResultFileName as it is.
                structRunLogInfo.OutputFileName = MobjResultWriter.ResultFileName;
            }

            // The reason for the run is copied from the run info, so the log records why the query
            // was run.
            structRunLogInfo.ReasonForRun = MobjRunInfo.ReasonForRun;

            return structRunLogInfo;
        }
        #endregion

    }
}
