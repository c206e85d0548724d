using ERPConnect;
using ERPConnect.Utils;

using log4net;

using Talberen.Athena.AthenaEngine.AppOptions;
using Talberen.Athena.AthenaEngine.Component;
using Talberen.Athena.AthenaEngine.QueryFieldList;
using Talberen.Athena.AthenaEngine.Resource;
using Talberen.Athena.AthenaEngine.ShuttleQuery;
using Talberen.Common.SapConnectorApi;

using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Threading;

namespace Talberen.Athena.AthenaEngine.Extractor
{
	/// <summary>
	/// Provides different methods to get information about infosets, user groups, queries in a system.
	/// </summary>
	public class InfoSetQueryDataExtractor : SapDataExtractor
	{
		private static ILog log = LogManager.GetLogger(typeof(InfoSetQueryDataExtractor));

		/// <summary>
		/// Wildcard used as the infoset name when searching the query catalog for query metadata.
		/// </summary>
		private string mstrWildCardChar = "*";
		/// <summary>
		/// Flag passed to the query catalog call for system-generated queries.
		/// </summary>
		private string mstrGetSystemGeneratedQueries = "x";

		/// <summary>
		/// Creates the extractor for the given connection.
		/// </summary>
		/// <param name="pobjSapConnector">Pass Connection object</param>
		public InfoSetQueryDataExtractor(ref SapConnector pobjSapConnector) : base(ref pobjSapConnector) { }

        /// <summary>
        /// Creates the extractor for the given connection and field authorisation table.
        /// </summary>
        /// <param name="pobjSapConnector">Pass Connection object</param>
        /// <param name="pdtblAuthFieldsTable">Field authorisation table</param>
        public InfoSetQueryDataExtractor(ref SapConnector pobjSapConnector, DataTable pdtblAuthFieldsTable) : base(ref pobjSapConnector)
        {
            this.MdtblAuthFieldsTable = pdtblAuthFieldsTable;
        }

		/// <summary>
		/// Extract Field list corresponding to one InfoSet.
		/// </summary>
		/// <param name="pstrInfoSetName">InfoSet Name</param>
		/// <param name="pstrUserGroup">UserGroup Name</param>
		/// <param name="pstrWorkSpace">WorkSpace Area</param>
		/// <returns>Returns DataSet Containing the InfoSetFieldList</returns>
		public DataSet GetMetaDataInfoSet(string pstrInfoSetName, string pstrUserGroup, string pstrWorkSpace)
		{
			log.Debug("GetMetaDataInfoSet method called");
			log.Debug(string.Format("Infoset name = {0} , user group = {1} and Workspace area = {2}", pstrInfoSetName, pstrUserGroup, pstrWorkSpace));
			DataSet dstInfoSet = new DataSet("MetaData");
			DataTable dtblInfoSetTitle = new DataTable("InfoSetsList");
			DataTable dtblInfoSetField = new DataTable("MetaData");

			//Defining Instance of ContextSapProxy class with infoset contract
			ProxyInfosetsQueries objInfoSetsQueriesProgram = new ProxyInfosetsQueries(this.MobjSapConnector, MintUnicodeFactor);

			//Get infosets for specific functional area
			dtblInfoSetTitle = GetInfoSetsList(pstrInfoSetName, pstrUserGroup, pstrWorkSpace);

			//Validate that there is a functional area to sync
			if ( dtblInfoSetTitle == null || dtblInfoSetTitle.Rows.Count == 0 )
			{
				throw new SapExtractorException( FormattedMessage( "NO_FUNCTIONAL_AREA", pstrInfoSetName, string.Empty, MobjSapConnector.SystemName ) );
			}

			//Defining the output structure of table FIELD_LIST
			ProxyInfosetsQueries.FIELDLISTTable objFieldListTable = null;

			//Defining the output structure of table GROUP_LIST
			ProxyInfosetsQueries.GROUP_LISTTable objGroupListTable = null;

			//Defining the output structure of table SEL_FIELDS
			ProxyInfosetsQueries.SEL_FIELDSTable objSelFieldsTable = null;

			// The field list is read before the authorisation check. A failed check throws
			// SapExtractorException, which the general catch turns into a message-only exception
			// after reconnecting.
			try
			{
				objSelFieldsTable = new ProxyInfosetsQueries.SEL_FIELDSTable(MintUnicodeFactor);
				objGroupListTable = new ProxyInfosetsQueries.GROUP_LISTTable(MintUnicodeFactor);

				//Get fields which are in joining and selection view
				objFieldListTable = objInfoSetsQueriesProgram.RSAQ_REMOTE_FUNCAREA_FIELDLIST(pstrInfoSetName,
																							pstrWorkSpace,
																							objGroupListTable,
																							objSelFieldsTable);

				//Check that user is assigned to infoset
				if (!CheckUserGroupAuthForInfosets(pstrInfoSetName, pstrWorkSpace))
				{
					throw new SapExtractorException(AthenaEngineResource.EX_IDM_Err_SyncInfoset);
				}
			}
			catch (ERPException objERPException)
			{
				log.Error("ERP Exception caught while retriving meta data of infoset", objERPException);
				// After any failed remote call the connection is closed and reopened, so later
				// calls on this connector start clean.
				MobjSapConnector.CloseConnection(false);
				MobjSapConnector.OpenConnection();
				string strExceptionMessage = string.Empty;
				// The ABAP exception text is preferred when present, because it carries the
				// system's own error name.
				if (objERPException.ABAPException.Trim().Length > 0)
				{
					strExceptionMessage = objERPException.ABAPException.Trim();
				}
				else
				{
					strExceptionMessage = objERPException.Message.Trim();
				}

				log.Debug("GetMetaDataInfoSet method called: failed");
				throw new SapExtractorException(FormattedMessage(strExceptionMessage, pstrInfoSetName, pstrUserGroup, MobjSapConnector.SystemName));
			}
			catch (Exception objAnyException)
			{
				log.Error("Exception caught while retriving meta data of infoset", objAnyException);
				MobjSapConnector.CloseConnection(false);
				MobjSapConnector.OpenConnection();
				log.Debug("GetMetaDataInfoSet method called: failed");
				throw new SapExtractorException(objAnyException.Message.ToString());
			}

			//FillInfosetFields table with the fields required
			CreateInfoSetFieldsColumns(ref dtblInfoSetField);

			if (objFieldListTable.RowCount > 0)
			{
				FillInfoSetFieldData(objFieldListTable, objGroupListTable, objSelFieldsTable, ref dtblInfoSetField);

				FillEmptyDesc(ref dtblInfoSetField);
			}

			dstInfoSet.Tables.Add(dtblInfoSetTitle);
			dstInfoSet.Tables.Add(dtblInfoSetField);

			log.Debug("GetMetaDataInfoSet method called: Success");
			return dstInfoSet;
		}

        /// <summary>
        /// Extract Field list corresponding to one query.
        /// </summary>
        /// <param name="pstrQueryName">Query Name</param>
        /// <param name="pstrUserGroup">UserGroup Name</param>
        /// <param name="pstrWorkSpace">WorkSpace Area</param>
        /// <returns>Returns DataSet Containing the FieldList corresponding to a query</returns>
        public DataSet GetMetaDataQueries(string pstrQueryName, string pstrUserGroup, string pstrWorkSpace)
		{
			log.Debug("GetMetaDataQueries method called");
			DataSet dstInfoSet = new DataSet("MetaData");
			DataTable dtblInfoSetTitle = new DataTable("InfoSetsList");
			DataTable dtblInfoSetField = new DataTable("MetaData");

			log.Debug(string.Format("Infoset name = {0} , user group = {1} and Workspace area = {2}", pstrQueryName, pstrUserGroup, pstrWorkSpace));
			//Defining Instance of ContextSapProxy class with query contract
			ProxyInfosetsQueries objInfoSetsQueriesProgram = new ProxyInfosetsQueries(this.MobjSapConnector, MintUnicodeFactor);

			//Get Queries
			dtblInfoSetTitle = GetQueryNameList(pstrQueryName, this.mstrWildCardChar, pstrUserGroup, pstrWorkSpace, this.mstrGetSystemGeneratedQueries);

			//Defining the output structure of table FIELDS
			ProxyInfosetsQueries.FIELDSTable_QUERY_FIELDLIST objFieldListTable = null;

			//Defining the output structure of table SEL_FIELDS
			ProxyInfosetsQueries.SEL_FIELDSTable objSelFieldsTable = null;

			try
			{
				objSelFieldsTable = new ProxyInfosetsQueries.SEL_FIELDSTable(MintUnicodeFactor);

				//Defining the output structure of table FIELDS
				objFieldListTable = new ProxyInfosetsQueries.FIELDSTable_QUERY_FIELDLIST(MintUnicodeFactor);

				//Get fields which are in joining and selection view
				objInfoSetsQueriesProgram.RSAQ_REMOTE_QUERY_FIELDLIST(pstrQueryName, pstrUserGroup, pstrWorkSpace, objFieldListTable, objSelFieldsTable);

				//Check user authorisation for query
				if (!CheckUserGroupAuthForQueries(pstrQueryName, pstrUserGroup, pstrWorkSpace))
				{
					throw new SapExtractorException(AthenaEngineResource.EX_IDM_Err_SyncQry);
				}
			}
			catch (ERPException objERPException)
			{
				log.Error("ERP Exception caught while retriving meta data of queries", objERPException);
				MobjSapConnector.CloseConnection(false);
				MobjSapConnector.OpenConnection();
				string strExceptionMessage = string.Empty;
				if (objERPException.ABAPException.Trim().Length > 0)
				{
					strExceptionMessage = objERPException.ABAPException.Trim();
				}
				else
				{
					strExceptionMessage = objERPException.Message.Trim();
				}

				log.Debug("GetMetaDataQueries method called: failed");
				throw new SapExtractorException(FormattedMessage(strExceptionMessage, pstrQueryName, pstrUserGroup, MobjSapConnector.SystemName));
			}
			catch (Exception objAnyException)
			{
				log.Error("ERP Exception caught while retriving meta data of queries", objAnyException);
				MobjSapConnector.CloseConnection(false);
				MobjSapConnector.OpenConnection();
				log.Debug("GetMetaDataQueries method called: failed");
				throw new SapExtractorException(objAnyException.Message.ToString());
			}

			//FillInfosetFields table with the fields required
			CreateInfoSetFieldsColumns(ref dtblInfoSetField);

			//If there is only changes in selection table also
			if (objFieldListTable.RowCount > 0 || objSelFieldsTable.RowCount > 0)
			{
				FillQueryFieldData(objFieldListTable, objSelFieldsTable, ref dtblInfoSetField);

				FillEmptyDesc(ref dtblInfoSetField);
			}

			//If there are no fields specified for output in Additional field sub-section
			if (dtblInfoSetField.Select(InfoSetQueryFieldMetaData.FieldOutput.ToString() + "='True'").Length == 0)
			{
				throw new SapExtractorException(AthenaEngineResource.EX_IDM_NoOutputPresent);
			}

			dstInfoSet.Tables.Add(dtblInfoSetTitle);
			dstInfoSet.Tables.Add(dtblInfoSetField);

			log.Debug("GetMetaDataQueries method called: Success");
			return dstInfoSet;
		}

		/// <summary>
		/// Get the list of all infosets/functional areas
		/// </summary>
		/// <param name="pstrInfoSetQueryName">The name of the searched infoset</param>
		/// <param name="pstrUserGroup">User group of the searched infoset</param>
		/// <param name="pstrWorkSpace">Work space of the searched infoset</param>
		/// <returns>InfoSet list</returns>
		public DataTable GetInfoSetsList(string pstrInfoSetQueryName, string pstrUserGroup, string pstrWorkSpace)
		{
			log.Debug("GetInfoSetsList method called");
			DataTable dtbInfosetCatalog = null;

            //Defining Instance of ContextSapProxy class with infoset contract
            ProxyInfosetsQueries objInfoSetsQueriesProgram = new ProxyInfosetsQueries(this.MobjSapConnector, MintUnicodeFactor);

			//Defining the output structure of table DESCRIPTION
			ProxyInfosetsQueries.FUNCAREACATALOGTable objFunAreaCatalogTable = null;

			try
			{
				log.Debug(string.Format("Infoset name = {0} , user group = {1} and Workspace area = {2}", pstrInfoSetQueryName, pstrUserGroup, pstrWorkSpace));
                
                //Using the remote function
                objFunAreaCatalogTable = objInfoSetsQueriesProgram.RSAQ_REMOTE_FUNCAREA_CATALOG(pstrInfoSetQueryName, pstrUserGroup, pstrWorkSpace);
			}
			catch (ERPException objERPException)
			{
				log.Error("ERP Exception caught while retriving all infoset in a workarea", objERPException);
				MobjSapConnector.CloseConnection(false);
				MobjSapConnector.OpenConnection();
				string strExceptionMessage = string.Empty;
				if (objERPException.ABAPException.Trim().Length > 0)
				{
					strExceptionMessage = objERPException.ABAPException.Trim();
				}
				else
				{
					strExceptionMessage = objERPException.Message.Trim();
				}

				log.Debug("GetInfoSetsList method called: Failed");
				throw new SapExtractorException(strExceptionMessage);
			}
			catch (Exception objAnyException)
			{
				log.Error("Exception caught while retriving meta data of infoset", objAnyException);
				MobjSapConnector.CloseConnection(false);
				MobjSapConnector.OpenConnection();
				log.Debug("GetInfoSetsList method called: Failed");
				throw new SapExtractorException(objAnyException.Message.ToString());
			}

			// No matching infosets gives null, not an empty table. Callers check for null and for
			// zero rows.
			if (objFunAreaCatalogTable != null && objFunAreaCatalogTable.RowCount > 0)
			{
				log.Debug(string.Format("A total no. of {0} Infosets found", objFunAreaCatalogTable.RowCount));
				//FillInfosetFields table with the fields required
				CreateInfoSetNameColumns(ref dtbInfosetCatalog);

				FillInfoSetListData(objFunAreaCatalogTable, ref dtbInfosetCatalog);
			}
			else
			{
				log.Debug("A total no. of Zero Infosets found");
			}

			log.Debug("GetInfoSetsList method called: Success");
			return dtbInfosetCatalog;
		}

		/// <summary>
		/// Get the list of all user group by query name wildcard
		/// </summary>
		/// <param name="pstrUserGroup">User group assigned for a user</param>
		/// <param name="pstrWorkSpace">Work space of the searched user group</param>
		/// <returns>List of User group</returns>
		public DataTable GetUserGroupList(string pstrUserGroup, string pstrWorkSpace)
		{
			log.Debug("GetUserGroupList method called");
			DataTable dtbUserGroupCatalog = null;

			//Defining Instance of ContextSapProxy class with usergroup contract
			ProxyInfosetsQueries objInfoSetsQueriesProgram = new ProxyInfosetsQueries(this.MobjSapConnector, MintUnicodeFactor);

			//Defining the output structure of table DESCRIPTION
			ProxyInfosetsQueries.USERGROUPCATALOGTable objUserGroupCatalogTable = null;

			try
			{
				log.Debug(string.Format("User name = {0}", MobjSapConnector.UserName));
				log.Debug(string.Format("Work space area = {0}", string.IsNullOrEmpty(pstrWorkSpace) ? "Standard" : "Global"));

				//Using the remote function
				log.Debug("FM = RSAQ_REMOTE_USERGROUP_CATALOG called to get User Group info");
				objUserGroupCatalogTable = objInfoSetsQueriesProgram.RSAQ_REMOTE_USERGROUP_CATALOG(pstrUserGroup, pstrWorkSpace);
			}
			catch (ERPException objERPException)
			{
				log.Error("ERP Exception caught while retriving user group list", objERPException);
				MobjSapConnector.CloseConnection(false);
				MobjSapConnector.OpenConnection();
				string strExceptionMessage = string.Empty;
				if (objERPException.ABAPException.Trim().Length > 0)
				{
					strExceptionMessage = objERPException.ABAPException.Trim();
				}
				else
				{
					strExceptionMessage = objERPException.Message.Trim();
				}

				log.Debug("GetUserGroupList method called: Failed");
				throw new SapExtractorException(strExceptionMessage);
			}
			catch (Exception objAnyException)
			{
				log.Error("Exception caught while retriving user group list", objAnyException);
				MobjSapConnector.CloseConnection(false);
				MobjSapConnector.OpenConnection();
				log.Debug("GetUserGroupList method called: Failed");
				throw new SapExtractorException(objAnyException.Message.ToString());
			}

			// The user group catalog is assumed non-null once the call returns.
			log.Debug(string.Format("Total no. of {0} usergroups were found", objUserGroupCatalogTable.RowCount));
			if (objUserGroupCatalogTable.RowCount > 0)
			{
				//FillInfosetFields table with the fields required
				CreateUserGroupsColumns(ref dtbUserGroupCatalog);

				FillUserGroupData(objUserGroupCatalogTable, ref dtbUserGroupCatalog);
			}

			//If table is not empty then check the user 
			//group(s) assigned against the user and filter the result accordingly
			if (dtbUserGroupCatalog != null)
			{
				log.Debug("Checking the user groups allowed to user");
				//get the user groups to which user is authorised
				string[] arrAuthUserGroups = GetUserGroupsByUserID(MobjSapConnector.UserName, pstrWorkSpace);

				//if no user group, then return the empty title table
				if (arrAuthUserGroups == null || arrAuthUserGroups.Length == 0)
				{
					dtbUserGroupCatalog.Rows.Clear();
					return dtbUserGroupCatalog;
				}

				//filter the result according to the authorised results
				DataView dtbViewUserGroups = dtbUserGroupCatalog.DefaultView;
				string strUserGroupFilter = string.Empty;
				foreach (string strUserGroup in arrAuthUserGroups)
				{
					strUserGroupFilter += UserGroupSearchResults.UserGroupName.ToString() + " = '" + strUserGroup + "' OR ";
				}
				//remove the last ' OR '
				strUserGroupFilter = strUserGroupFilter.Substring(0, strUserGroupFilter.Length - 4);
				dtbViewUserGroups.RowFilter = strUserGroupFilter;
				dtbUserGroupCatalog = dtbViewUserGroups.ToTable();
			}

			log.Debug("GetUserGroupList method called: success");
			return dtbUserGroupCatalog;
		}

		/// <summary>
		/// Get the list of all query assigned to a user group
		/// </summary>
		/// <param name="pstrQueryName">Name of the query</param>
		/// <param name="pstrInfoSetName">Name of the Infoset</param>
		/// <param name="pstrUserGroup">User group assigned for a user</param>
		/// <param name="pstrWorkSpace">Work space of the searched queries</param>
		/// <param name="pstrSystemObjects">Query is a system Generated or not</param>
		/// <returns>List of Queries</returns>
		public DataTable GetQueryNameList(string pstrQueryName, string pstrInfoSetName,
			string pstrUserGroup, string pstrWorkSpace, string pstrSystemObjects)
		{
			DataTable dtbQueryNameCatalog = null;

			//Defining Instance of ContextSapProxy class with infoset contract
			ProxyInfosetsQueries objInfoSetsQueriesProgram = new ProxyInfosetsQueries(this.MobjSapConnector, MintUnicodeFactor);

			//Defining the output structure of table QUERYCATALOG
			ProxyInfosetsQueries.QUERYCATALOGTable objQueryCatalogTable = null;

			try
			{
				//Using the remote function
				objQueryCatalogTable = objInfoSetsQueriesProgram.RSAQ_REMOTE_QUERY_CATALOG(pstrInfoSetName,
																						pstrQueryName, pstrUserGroup, pstrSystemObjects,
																						pstrWorkSpace);
			}
			catch (ERPException objERPException)
			{
				log.Error("ERP Exception caught while retriving Query name list", objERPException);
				MobjSapConnector.CloseConnection(false);
				MobjSapConnector.OpenConnection();
				string strExceptionMessage = string.Empty;
				if (objERPException.ABAPException.Trim().Length > 0)
				{
					strExceptionMessage = objERPException.ABAPException.Trim();
				}
				else
				{
					strExceptionMessage = objERPException.Message.Trim();
				}

				throw new SapExtractorException(strExceptionMessage);
			}
			catch (Exception objAnyException)
			{
				log.Error("Exception caught while retriving query name list", objAnyException);
				MobjSapConnector.CloseConnection(false);
				MobjSapConnector.OpenConnection();
				throw new SapExtractorException(objAnyException.Message.ToString());
			}

			if (objQueryCatalogTable.RowCount > 0)
			{
				//FillInfosetFields table with the fields required
				CreateQueryNameColumns(ref dtbQueryNameCatalog);

				FillQueryCatalogNameData(objQueryCatalogTable, ref dtbQueryNameCatalog, pstrUserGroup);
			}

			return dtbQueryNameCatalog;
		}

        /// <summary>
        /// Method not implemented.
        /// </summary>
        /// <param name="pstrSapTableName">Sap infoset or query Name</param>
        /// <returns>Returns DataSet of meta data for the InfoSet/Query</returns>
        public override DataSet GetMetaData(string pstrSapTableName)
		{
			throw new Exception("The method or operation is not implemented.");
		}

		/// <summary>
		/// Method not implemented.
		/// </summary>
		/// <param name="pstrTableNameExpression">String Array containing Table Name, can have ? and * these characters as wildcard</param>
		/// <param name="pstrTableDescExpression">String Array containing Table Description, can have ? and * these characters as wildcard</param>
		/// <param name="searchType">Exact Match or Like Match</param>
		/// <returns>Returns DataTable containing InfoSet's/Queries matching given expression</returns>
		public override DataTable SearchSapTable(string[] pstrTableNameExpression, string[] pstrTableDescExpression, SearchTable searchType)
		{
			throw new Exception("The method or operation is not implemented.");
		}

		/// <summary>
		/// Method not implemented.
		/// </summary>
		/// <param name="pstrFieldNameExpression">String Array containing Field Name, can have ? and * these characters as wildcard</param>
		/// <param name="pstrFieldDescExpression">String Array containing Field Description, can have ? and * these characters as wildcard</param>
		/// <param name="searchType">Exact Match or Like Match</param>
		/// <returns>Returns DataTable containing InfoSet's/Queries Fields matching given expression</returns>
		public override DataTable SearchSapField(string[] pstrFieldNameExpression, string[] pstrFieldDescExpression, SearchField searchType)
		{
			throw new Exception("The method or operation is not implemented.");
		}

		/// <summary>
		/// Method not implemented.
		/// </summary>
		/// <param name="pstrTableName">Table Name</param>
        /// <param name="pstrFieldName">Table Field</param>
        /// <param name="pintRecordCount">Number of Values to return</param>
        /// <param name="pstrFieldType">ABAP type of the field</param>
        /// <returns></returns>
        public override DataTable GetFieldValues(string pstrTableName, string pstrFieldName, int pintRecordCount, string pstrFieldType)
		{
			throw new Exception("The method or operation is not implemented.");
		}

        /// <summary>
        /// Get the number of records of infoset Query.
        /// </summary>
        /// <param name="pobjQueryRunnableData">Query run input data</param>
        /// <returns>no. of records for the given query</returns>
        public override int GetQueryResultNoOfRecords(ExtractorInputDetail pobjQueryRunnableData)
        {
            // Logging should be done in impersonation context only 
            if (ImpersonateToken != System.IntPtr.Zero)
            {
                ImpersonationUtil.ImpersonateValidUser(ImpersonateToken, false);
            }

            //Set the Talberen data culture before running an extraction.
            string culture = AppDefaultsOptions.GetLocale(ApplicationOptions.Instance.ApplicationDefault.DefaultLaunguage);
            System.Threading.Thread.CurrentThread.CurrentCulture = new System.Globalization.CultureInfo(culture);
            System.Threading.Thread.CurrentThread.CurrentUICulture = new System.Globalization.CultureInfo(culture);

            DataTable dtblQueryResult = null;
			DataTable dtResult = null;
			int intNoOfRecords = 0;
			try
			{
				// The count is taken from the full result, before any preview trimming or
				// authorisation filtering, so it can be higher than the number of rows
				// GetQueryResult returns.
				intNoOfRecords = GetQueryResultDataTable(pobjQueryRunnableData, ref dtResult, ref dtblQueryResult, false).Rows.Count;
			}
			catch (Exception ex)
			{
				log.Error("Exception caught while retriving retriving number of records", ex);
				throw ex;
			}
			return intNoOfRecords;
		}

        /// <summary>
        /// Execute an infoset query stored in shuttle database.
        /// </summary>
        /// <param name="pobjQueryRunnableData">Extractor Input Detail</param>
        /// <returns>Returns DataTable query result data</returns>
        public override QueryResultDetail GetQueryResult(ExtractorInputDetail pobjQueryRunnableData)
        {
			// Logging should be done in impersonation context only 
			if (ImpersonateToken != System.IntPtr.Zero)
			{
				ImpersonationUtil.ImpersonateValidUser(ImpersonateToken, false);
			}

            //Set the Talberen data culture before running an extraction.
            string culture = AppDefaultsOptions.GetLocale(ApplicationOptions.Instance.ApplicationDefault.DefaultLaunguage);
            System.Threading.Thread.CurrentThread.CurrentCulture = new System.Globalization.CultureInfo(culture);
            System.Threading.Thread.CurrentThread.CurrentUICulture = new System.Globalization.CultureInfo(culture);

            QueryResultDetail objResultSetDetail = new QueryResultDetail(false);

			string strInfosetQueryName = ((RunInfoQuery)pobjQueryRunnableData.RunInfo).InfosetQueryName;
			string strUserGroup = ((RunInfoQuery)pobjQueryRunnableData.RunInfo).UserGroup;

			DataTable dtCriteriaTable = null;
			DataTable dtFieldsOutputSelectionInfo = null;
			DataTable dtblResult = null;

            if (pobjQueryRunnableData.UseEncoding)
            {
                MobjSapConnector.SapConnectionObj.SetEncoding(Encoding.Default);
            }

            try
            {
				dtblResult = GetQueryResultDataTable(pobjQueryRunnableData, ref dtCriteriaTable, ref dtFieldsOutputSelectionInfo, true);
			}
			catch (Exception ex)
            {
                log.Error("Exception caught while retriving Query result", ex);
                throw ex;
            }

			// A preview run keeps only the first 100 rows. Rows are trimmed before the
			// authorisation filter runs, so a preview can show fewer than 100 rows after
			// filtering.
			if(pobjQueryRunnableData.QueryResult.Equals(QueryResult.QueryPreviewRun) && dtblResult.Rows.Count > 100)
			{
				while (dtblResult.Rows.Count > 100)
				{
					dtblResult.Rows.RemoveAt(100);
				}
			}
            
            //function to check and remove the non authorised results from result data table
            FilterResultByAuthorization(dtblResult);

			//If the query is of personal type, then we need to remove the flag 
			//for the output fields, such that other field can be output.
			if (string.IsNullOrEmpty(strUserGroup))
			{
				DataRow[] drOutputRows = pobjQueryRunnableData.MdtQueryNonOutputData.Select(QueryNonOutputDataFields.IsAddedInOutPut.ToString() + "='True'"); 
				foreach (DataRow oDr in drOutputRows)
				{
					oDr[QueryNonOutputDataFields.IsAddedInOutPut.ToString()] = false;
				}
			}

			//Check for consistency PS9104:CS3010 - start
			int intCount = 0;
			DataRow[] dtrOutputFields = dtCriteriaTable.DefaultView.ToTable(true, new string[] {
					InfosetCriteriaFields.Name.ToString(),
					InfosetCriteriaFields.Output.ToString()
				}).Select(InfosetCriteriaFields.Output.ToString() + " = 'True'");
			string[] arrFields = new string[dtrOutputFields.Length];
			List<string> lstFields = new List<string>();
			BitArray blnMandatoryFlags = new BitArray(dtrOutputFields.Length);
			foreach (DataRow drDatarow in dtrOutputFields)
			{
				arrFields[intCount] = strInfosetQueryName + "." + drDatarow[InfosetCriteriaFields.Name.ToString()].ToString();
				lstFields.Add(drDatarow[InfosetCriteriaFields.Name.ToString()].ToString());
				//Mandatory column flags for query result
				blnMandatoryFlags[intCount] = false;
				intCount++;
			}

			intCount = 0;
			//To maintain the fields appearance in the output
			//objFieldsOutputSelectionInfo set at the first place
			string strFieldName = string.Empty;
			string strFieldFirstName = string.Empty;
			string strFieldSecondName = string.Empty;
			int intColumnIndex = -1;
			// Each result column is renamed to the criteria field name it matches: first by the
			// part before the separator, then by the part after it. Columns that match nothing are
			// dropped. The loop index is decremented after RemoveAt because the following columns
			// shift left.
			for (int intLoopVar = 0; intLoopVar < dtblResult.Columns.Count; intLoopVar++)
			{
				strFieldName = dtblResult.Columns[intLoopVar].ColumnName;
				intCount = strFieldName.IndexOf(MstrSapResultSeprator);
				strFieldName = strFieldName.Substring(0, intCount);
				if (intCount != (dtblResult.Columns[intLoopVar].ColumnName.Length - 1))
				{
					strFieldSecondName = dtblResult.Columns[intLoopVar].ColumnName.Substring(intCount + 1);
				}

				intColumnIndex = lstFields.IndexOf(strFieldName);
				string strReplaceWith = strFieldName;
				if (intColumnIndex == -1)
				{
					intColumnIndex = lstFields.IndexOf(strFieldSecondName);
					strReplaceWith = strFieldSecondName;
					if (intColumnIndex == -1)
					{
						dtblResult.Columns.RemoveAt(intLoopVar);
						intLoopVar--;

						continue;
					}
				}
				
				// The flag marks that a criteria field already has a column. A second column that
				// maps to the same field is dropped, so each output field keeps at most one
				// column.
				if (!blnMandatoryFlags[intColumnIndex])
				{
					blnMandatoryFlags[intColumnIndex] = true;
					dtblResult.Columns[intLoopVar].ColumnName = strReplaceWith;
				}
				else
				{
					dtblResult.Columns.RemoveAt(intLoopVar);
					intLoopVar--;
					continue;
				}
			}

			intColumnIndex = -1;
			
			//Adding the missed out field column
			for (int intLoopVar = 0; intLoopVar < lstFields.Count; intLoopVar++)
			{
				//If column is already present then set name of that column along with its infoset name
				if (blnMandatoryFlags[intLoopVar])
				{
					intColumnIndex = dtblResult.Columns.IndexOf(lstFields[intLoopVar]);
					if (intColumnIndex != -1)
					{
						dtblResult.Columns[intColumnIndex].ColumnName = strInfosetQueryName + "." + dtblResult.Columns[intColumnIndex].ColumnName;

						if (intColumnIndex != intLoopVar)
						{
							// SetOrdinal needs an index below the column count, so a position past
							// the end is clamped to the last column.
							if (intLoopVar < dtblResult.Columns.Count)
							{
								dtblResult.Columns[intColumnIndex].SetOrdinal(intLoopVar);
							}
							else
							{
								dtblResult.Columns[intColumnIndex].SetOrdinal(dtblResult.Columns.Count - 1);
							}
						}
					}
				}//if column not present then add the column
				else
				{
					DataColumn dtcNewColumn = new DataColumn(strInfosetQueryName + "." + lstFields[intLoopVar]);
					dtblResult.Columns.Add(dtcNewColumn);
					if (intLoopVar < dtblResult.Columns.Count)
					{
						dtcNewColumn.SetOrdinal(intLoopVar);
					}
					else
					{
						dtcNewColumn.SetOrdinal(dtblResult.Columns.Count - 1);
					}
				}
			}	
            //Check for consistency PS9104:CS3010 - end

			objResultSetDetail.AstrFieldList = arrFields;
			//To maintain the order of results. 
			objResultSetDetail.AstrFieldsCaptionsArray = arrFields;
			objResultSetDetail.IntRecordCount = dtblResult.Rows.Count;
			objResultSetDetail.AlQueryResult.Add(dtblResult);

			return objResultSetDetail;
        }

		/// <summary>
		/// Check if given user has authourization on the Queries
		/// </summary>
		/// <param name="pstrQueryName">Query Name</param>
		/// <param name="pstrUserGroup">User Group</param>
		/// <param name="pstrWorkSpace">Work space Area (Standard or Global)</param>
		/// <returns>True or False</returns>
		private bool CheckUserGroupAuthForQueries(string pstrQueryName, string pstrUserGroup, string pstrWorkSpace)
		{
			log.Debug("CheckUserGroupAuthForQueries method called");
			log.Debug("Checking the user authorised for the query execution or not");
			//Get all the user groups associated to the user and check if same user group 
			//was used to search for fields. - start
			string[] arrUsergroup = GetUserGroupsByUserID(MobjSapConnector.UserName, pstrWorkSpace);

			//If the user is not authorised for any of the query(s), 
			//then return false. - start
			if (null == arrUsergroup || arrUsergroup.Length == 0)//i.e. not valid
			{
				log.Debug(string.Format("User not authorised for query {0}", pstrQueryName));
				log.Debug("CheckUserGroupAuthForQueries method called: Success");
				return false;
			}
			//If the user is not authorised for any of the query(s), 
			//then return false. - end

			if (arrUsergroup.Contains(pstrUserGroup))//if user group is found
			{
				log.Debug(string.Format("User is authorised for query {0}", pstrQueryName));
				log.Debug("CheckUserGroupAuthForQueries method called: Success");
				return true;//return true
			}

			log.Debug(string.Format("User not authorised for query {0}", pstrQueryName));
			log.Debug("CheckUserGroupAuthForQueries method called: Success");
			return false;//otherwise return false
		}

		/// <summary>
		/// Check if given user has authourization on the InfoSets
		/// </summary>
		/// <param name="pstrInfosetName">InfoSet Name</param>
		/// <param name="pstrWorkSpace">Work space Area (Standard or Global)</param>
		/// <returns>True or False</returns>
		private bool CheckUserGroupAuthForInfosets(string pstrInfosetName, string pstrWorkSpace)
		{
			log.Debug("CheckUserGroupAuthForInfosets method called");
			log.Debug("About to check authorisation of user against the infoset");
			//Get all the user groups associated to the user and check if same user group 
			//was used to search for fields. - start
			string[] arrUsergroup = GetUserGroupsByUserID(MobjSapConnector.UserName, pstrWorkSpace);
			
			if( (null == arrUsergroup) || (arrUsergroup.Length == 0) )	//i.e. not valid
			{
				log.Debug("CheckUserGroupAuthForInfosets method called: Success");
				log.Debug("No entries found, hence not authorised");
				return false;
			}

			//need to check the user authorisation for each of the
			//user group associated with given userid
			DataTable dtblInfosetTitles = null;
			// The user is authorised if any one of their user groups lists the infoset. Each check
			// is a separate catalog call.
			foreach (string strUserGroup in arrUsergroup)
			{
				//Get infosets for specific functional area
				dtblInfosetTitles = GetInfoSetsList(pstrInfosetName, strUserGroup, pstrWorkSpace);

				if (dtblInfosetTitles != null && dtblInfosetTitles.Rows.Count > 0)
				{
					log.Debug("Entries against user found, hence authorised");
					log.Debug("CheckUserGroupAuthForInfosets method called: Success");
					return true;
				}
			}
			
			log.Debug("CheckUserGroupAuthForInfosets method called: Success");
			return false;
		}

		/// <summary>
		/// To get the user group assocaiated with the specified user id
		/// </summary>
		/// <param name="pstrUserName">User Name</param>
		/// <param name="pstrWorkSpace">Work Space - Standard/Global</param>
		/// <returns>Returns the list of user groups associated with the specified user id</returns>
		private string[] GetUserGroupsByUserID(string pstrUserName, string pstrWorkSpace)
		{
			log.Debug("GetUserGroupsByUserID method called");
			log.Debug(string.Format("Work space area = {0}", string.IsNullOrEmpty(pstrWorkSpace) ? "Standard" : "Global"));
			log.Debug(string.Format("User name = {0}, connection object user name = {1} SAP system name = {2} " +
				"against who authorised user groups are being searched", pstrUserName,
				MobjSapConnector.UserName, MobjSapConnector.SystemName));
			string[] arrAuthorisedUserGroups = null;

			// The custom function module is tried first. If that call throws, the method falls
			// back to report RSAQUSGR for the standard workspace or to table AQGDBBN for the
			// global one. If the call succeeds with no groups, null is returned and no fallback
			// runs.
			List<string> blsListAssUserGroups = new List<string>();
			if (GetUserGroupByWFM(pstrUserName, pstrWorkSpace, blsListAssUserGroups))
			{
				if (blsListAssUserGroups.Count > 0)
				{
					arrAuthorisedUserGroups = new string[blsListAssUserGroups.Count];
					for (int count = 0; count < blsListAssUserGroups.Count; count++)
					{
						arrAuthorisedUserGroups[count] = blsListAssUserGroups[count];
					}
				}
			}
			else
			{
                if (pstrWorkSpace.Length == 0)
                {
                    log.Debug("Search is in Standard area for Authorised user groups");
                    // If standard workspace (pstrWorkSpace is spaces) is used, 
                    // ABAP report RSAQUSGR will be executed to get authorised user groups
                    var contextProgram = new ProxyInfosetsQueries(this.MobjSapConnector, MintUnicodeFactor);

                    //Defining the output structure for the program
                    ProxyInfosetsQueries.OUTPUT_TABTable objOutputTable = null; 
                    try
                    {
                        log.Debug("FM INST_EXECUTE_REPORT called to get user group lists");
                        objOutputTable = contextProgram.INST_EXECUTE_REPORT("RSAQUSGR");
                    }
                    catch (ERPException objERPException)
                    {
                        log.Error("ERP Exception caught while retriving user group list by ID", objERPException);
                        MobjSapConnector.CloseConnection(false);
                        MobjSapConnector.OpenConnection();
                        string strExceptionMessage = string.Empty;
                        if (objERPException.ABAPException.Trim().Length > 0)
                        {
                            strExceptionMessage = objERPException.ABAPException.Trim();
                        }
                        else
                        {
                            strExceptionMessage = objERPException.Message.Trim();
                        }

                        log.Debug("GetUserGroupsByUserID method called: failed");
                        throw new SapExtractorException(FormattedMessage(strExceptionMessage, string.Empty, string.Empty, MobjSapConnector.SystemName));
                    }
                    catch (Exception objAnyException)
                    {
                        log.Error("Exception caught while retriving user group list by ID", objAnyException);
                        MobjSapConnector.CloseConnection(false);
                        MobjSapConnector.OpenConnection();
                        log.Debug("GetUserGroupsByUserID method called: failed");
                        throw new SapExtractorException(objAnyException.Message.ToString());
                    }

                    log.Debug(string.Format("A total no. of {0} User Groups are found", objOutputTable.RowCount));
                    if (objOutputTable.RowCount > 0)
                    {
                        List<string> blsListUserGroups = new List<string>();
                        bool bIsCurrentUserValid = false; //set default as false
                        // The last report line is always skipped. Lines have the form "user |
                        // group". A blank user column continues the previous user's list, and the
                        // first non-blank user after a match ends the scan.
                        for (int i = 0; i < objOutputTable.RowCount - 1; i++)
                        {
                            string strOutput = objOutputTable.Rows[i].ZEILE;
                            log.Debug(string.Format("{0}.User Group with description: {1}", (i + 1), strOutput));
                            string[] strOutputRow = strOutput.Split(new string[] { "|" }, StringSplitOptions.RemoveEmptyEntries);
                            if (strOutputRow.Length == 2)
                            {
                                //if start of user groups
                                if (strOutputRow[0].Trim().Length > 0)
                                {
                                    if (strOutputRow[0].Trim().Equals(pstrUserName, StringComparison.InvariantCultureIgnoreCase))
                                    {
                                        bIsCurrentUserValid = true;
                                        log.Debug(string.Format("User {0} belongs to user group {1}", pstrUserName, strOutputRow[1]));
                                        log.Debug(string.Format("User group {0} added to the list", strOutputRow[1].Trim().PadRight(12).Substring(0, 12).Trim()));
                                        // The group name is the first 12 characters of the second
                                        // column. A shorter second column is taken whole.
                                        blsListUserGroups.Add(strOutputRow[1].Trim().PadRight(12).Substring(0, 12).Trim());
                                        continue;
                                    }

                                    if (!bIsCurrentUserValid)
                                    {
                                        log.Debug(string.Format("User group = {0} is not assigned to user = {1}",
                                            strOutputRow[1].Trim().PadRight(12).Substring(0, 12).Trim(), MobjSapConnector.UserName));
                                        continue;
                                    }
                                    else
                                    {
                                        log.Debug(string.Format("blnIsCurrentUserValid its current value = {0}", bIsCurrentUserValid));
                                        log.Debug(string.Format("Counter reached at {0}", i));
                                        //Means next user is already starting, hence break the loop
                                        break;
                                    }
                                }
                                else //means user is still same
                                {
                                    if (bIsCurrentUserValid)
                                    {
                                        log.Debug(string.Format("User = {0} and SAP user name = {1} belongs to user group {2}",
                                            pstrUserName, MobjSapConnector.UserName, strOutputRow[1]));
                                        log.Debug(string.Format("User group = {0} added to the list",
                                            strOutputRow[1].Trim().PadRight(12).Substring(0, 12).Trim()));
                                        blsListUserGroups.Add(strOutputRow[1].Trim().PadRight(12).Substring(0, 12).Trim());
                                    }
                                }
                            }
                        }
                        if (blsListUserGroups.Count > 0)
                        {
                            arrAuthorisedUserGroups = new string[blsListUserGroups.Count];
                            int intUserGroupIndex = 0;
                            foreach (string item in blsListUserGroups)
                            {
                                arrAuthorisedUserGroups[intUserGroupIndex++] = item;
                            }
                        }
                    }    
                }
                else
                {
                    log.Debug("Search is in Global area for Authorised user groups");
                    // If workspace is Global then TABLE AQGDBBN will be accessed to get authorised user groups
                    // This is workaround as there is no function module or ABAP program that can be triggered 
                    // to get authorised user groups in Global Workspace.
                    string strTableName = "AQGDBBN";
                    ERPConnect.Utils.ReadTable objReadTable = new ERPConnect.Utils.ReadTable(MobjSapConnector.SapConnectionObj);
                    objReadTable.Delimiter = MstrSapResultSeprator;
                    objReadTable.AddField("NUM");
                    // Only AQGDBBN rows for the user, in upper case with quotes doubled, are read.
                    // A RowCount of 0 reads every matching row.
                    objReadTable.WhereClause = "BNAME = '" + pstrUserName.ToUpperInvariant().Replace("'", "''") + "'";
                    objReadTable.TableName = strTableName;
                    objReadTable.RowCount = 0;

                    log.Debug(string.Format("Search criteria for the user groups = {0}", objReadTable.WhereClause));

                    try
                    {
                        objReadTable.Run();
                    }
                    catch (ERPException objERPException)
                    {
                        log.Error("ERP Exception caught while retriving user group list by ID", objERPException);
                        MobjSapConnector.CloseConnection(false);
                        MobjSapConnector.OpenConnection();
                        string strExceptionMessage = string.Empty;
                        if (objERPException.ABAPException.Trim().Length > 0)
                        {
                            strExceptionMessage = objERPException.ABAPException.Trim();
                        }
                        else
                        {
                            strExceptionMessage = objERPException.Message.Trim();
                        }

                        log.Debug("GetUserGroupsByUserID method called: failed");
                        throw new SapExtractorException(FormattedMessage(strExceptionMessage, string.Empty, string.Empty, MobjSapConnector.SystemName));
                    }
                    catch (Exception objAnyException)
                    {
                        log.Error("Exception caught while retriving user group list by ID", objAnyException);
                        MobjSapConnector.CloseConnection(false);
                        MobjSapConnector.OpenConnection();
                        log.Debug("GetUserGroupsByUserID method called: failed");
                        throw new SapExtractorException(objAnyException.Message);
                    }

                    log.Debug(string.Format("A total no. of {0} user groups have been assigned to user {1} in system {2}", objReadTable.Result.Rows.Count, MobjSapConnector.UserName, MobjSapConnector.SystemName));
                    if (objReadTable.Result.Rows.Count > 0)
                    {
                        arrAuthorisedUserGroups = new string[objReadTable.Result.Rows.Count];
                        for (int i = 0; i < objReadTable.Result.Rows.Count; i++)
                        {
                            arrAuthorisedUserGroups[i] = objReadTable.Result.Rows[i]["NUM"].ToString();
                            log.Debug(string.Format("User group assigned to user = {0} is {1}", MobjSapConnector.UserName, arrAuthorisedUserGroups[i]));
                        }
                    }
				}
			}
			log.Debug("GetUserGroupsByUserID method called: Success");
            return arrAuthorisedUserGroups;
		}

		/// <summary>
		/// Check if the WFM for Infoset exist in customer system or not.
		/// </summary>
		/// <returns>True if it exist or continue with the old usergroup search otherwise</returns>
		private bool GetUserGroupByWFM(string pstrusername, string pstrWorkspace, List<string> ltsuserGroups)
		{
			log.Debug("Checking the WFM for Infoset is installed or not");
			bool isWFMPresent = false;

			var contextProgram = new ProxyInfosetsQueries(this.MobjSapConnector, MintUnicodeFactor);
			ProxyInfosetsQueries.USERGROUPCATALOGTableWFM objQUSERGRP = new ProxyInfosetsQueries.USERGROUPCATALOGTableWFM(MintUnicodeFactor);
			try
			{
				log.Debug("WFM _WINSHTLQ_QIQR_GET_USRGRP for Infoset is being checked: ");
				log.Debug(string.Format("Work space area = {0}", string.IsNullOrEmpty(pstrWorkspace) ? "Standard" : "Global"));
                
                // "*" asks for all groups. The user name and workspace are sent in upper case.
                contextProgram._ELVITRO_QIQR_GET_USRGRP("*", pstrusername.ToUpperInvariant(), pstrWorkspace.ToUpperInvariant(), objQUSERGRP);

				// Success only means the call returned without error. An empty group list still
				// counts as the module being present, and the fallback is then skipped.
				isWFMPresent = true; // Set default to TRUE as remote call was successfull
				for (int indx = 0; indx < objQUSERGRP.Rows.Count(); indx++)
				{
					//Means user groups were returned
					ltsuserGroups.Add(objQUSERGRP.Rows[indx].NUM);
				}
				log.Debug("WFM for Infoset _WINSHTLQ_QIQR_GET_USRGRP is present");
			}
			catch (ERPException ex)
			{
				log.Error(ex);
				log.Debug("Setting the flag for WFM for Infoset to FALSE.");
			}
			catch (Exception ex)
			{
				log.Error(ex);
				log.Debug("Setting the flag for WFM for Infoset to FALSE.");
			}
			return isWFMPresent;
		}

        /// <summary>
        /// Fill empty description of fields
        /// </summary>
        /// <param name="pdtblFieldsTable">Field List</param>
        private void FillEmptyDesc(ref DataTable pdtblFieldsTable)
		{
			DataTable dtblUniqueTableFieldNames = null;
			DataTable dtblUniqueTableNames = null;
			DataTable dtblResult = null;

			// Rows with an empty or null description get the DDFTX field text in the connection
			// language. Names are expected in "TABLE-FIELD" form, and names with any other number
			// of hyphens are skipped.
			string strQueryForBlankFields = InfoSetQueryFieldMetaData.FieldDesc + " = '' OR " + InfoSetQueryFieldMetaData.FieldDesc + " IS NULL";
			DataRow[] drBlankFields = pdtblFieldsTable.Select(strQueryForBlankFields);

			if (drBlankFields != null && drBlankFields.Length > 0)
			{
				//Add Table and field names to a new temporary table 
				dtblUniqueTableFieldNames = new DataTable("TableField");
				dtblUniqueTableFieldNames.Columns.Add(new DataColumn("TableName", typeof(string)));
				dtblUniqueTableFieldNames.Columns.Add(new DataColumn("FieldName", typeof(string)));
				
				//get their titles from meta data then
				foreach (DataRow drTitleRow in drBlankFields)
				{
					string[] strTitle = drTitleRow["FieldName"].ToString().Split(new char[] { '-' });
					//set the temp data
					if (strTitle.Length == 2)
					{
						DataRow drRow = dtblUniqueTableFieldNames.NewRow();
						drRow["TableName"] = strTitle[0];
						drRow["FieldName"] = strTitle[1];
						dtblUniqueTableFieldNames.Rows.Add(drRow);
					}
				}
				//make the table names unique
				DataView dvw = new DataView(dtblUniqueTableFieldNames);
				// One DDFTX read per distinct table, covering all of its blank fields at once.
				dtblUniqueTableNames = dvw.ToTable(true, new string[] {"TableName"});
			}

			if (dtblUniqueTableNames != null && dtblUniqueTableNames.Rows.Count > 0)
			{
				foreach (DataRow drRow in dtblUniqueTableNames.Rows)
				{
					DataRow[] drBlankRows = dtblUniqueTableFieldNames.Select("TableName = '" + drRow["TableName"].ToString() + "'");
					dtblResult = ExtractFieldDesc(drRow["TableName"].ToString(), drBlankRows);
					if (dtblResult != null && dtblResult.Rows.Count > 0)
					{
						foreach (DataRow drFieldDescRow in drBlankRows)
						{
							DataRow[] dr = pdtblFieldsTable.Select(InfoSetQueryFieldMetaData.FieldName + " = '".ToString() + drRow["TableName"].ToString() + "-" + drFieldDescRow["FieldName"].ToString() + "'");

							DataRow[] drblkup = dtblResult.Select("FIELDNAME = '" + drFieldDescRow["FieldName"].ToString() + "'");
							if (drblkup.Length > 0)
							{
								string strDescription = drblkup[0]["FIELDTEXT"].ToString();
								foreach (DataRow drRw in dr)
								{
									drRw[InfoSetQueryFieldMetaData.FieldDesc.ToString()] = strDescription;
								}
							}
						}
					}
				}
			}
		}

		/// <summary>
		/// Take the table name and field name and get their description
		/// </summary>
		/// <param name="pstrTableName">Table Name</param>
		/// <param name="padrFieldName">Field Name rows</param>
		/// <returns></returns>
		private DataTable ExtractFieldDesc(string pstrTableName, DataRow[] padrFieldName)
		{
			DataTable dtblResult = new DataTable("DescResult");
			if ((padrFieldName == null) || (padrFieldName.Length <= 0))
			{
				return dtblResult;
			}

			//table name
			String strTable = "DDFTX";
			int intRecordCount = 0;
			ERPConnect.Utils.ReadTable objFTReadTable = new ERPConnect.Utils.ReadTable(MobjSapConnector.SapConnectionObj);
			objFTReadTable.Delimiter = MstrSapResultSeprator;
			objFTReadTable.AddField("FIELDNAME");
			objFTReadTable.AddField("FIELDTEXT");

			string strWhereClause = string.Empty;
			strWhereClause += "(TABNAME = '" + pstrTableName.Replace("'", "''") + "') AND (";

			foreach (DataRow drRow in padrFieldName)
			{
				string strFName = drRow["FieldName"].ToString().Replace("'", "''");
				strWhereClause += "FIELDNAME = '".ToString() + strFName + "' OR ";
			}

			// Cuts off the trailing " OR " before the closing bracket is added.
			strWhereClause = strWhereClause.Substring(0, strWhereClause.LastIndexOf("OR") - 1);
			strWhereClause += ")";
			//language key
			string strLangKey = MobjSapConnector.Language.Trim();
			// If the connection has no language set, its default language is used so the text
			// lookup still matches.
			if (strLangKey.Length == 0)
			{
				strLangKey = MobjSapConnector.DefaultLanguage;
			}
			strWhereClause = strWhereClause + " AND ( DDLANGUAGE = '" + strLangKey.Replace("'", "''") + "' )";
			objFTReadTable.WhereClause = strWhereClause;
			objFTReadTable.TableName = strTable;
			objFTReadTable.RowCount = intRecordCount;

			try
			{
				objFTReadTable.Run();
			}
			catch (ERPException objERPException)
			{
				log.Error("ERP Exception caught while extracting Field Description", objERPException);
				MobjSapConnector.CloseConnection(false);
				MobjSapConnector.OpenConnection();
				string strExceptionMessage = string.Empty;
				if (objERPException.ABAPException.Trim().Length > 0)
				{
					strExceptionMessage = objERPException.ABAPException.Trim();
				}
				else
				{
					strExceptionMessage = objERPException.Message.Trim();
				}
				throw new SapExtractorException(strExceptionMessage);
			}
			catch (Exception objAnyException)
			{
				log.Error("Exception caught while extracting Field Description", objAnyException);
				MobjSapConnector.CloseConnection(false);
				MobjSapConnector.OpenConnection();
				throw new SapExtractorException(objAnyException.Message);
			}

			return objFTReadTable.Result;
		}
		
		/// <summary>
		/// This method is used by both query run and preview.
		/// Runs the infoset or query and returns its result data table.
		/// </summary>
		/// <param name="pobjQueryRunnableData">Query run parameters</param>
		/// <param name="dtCriteriaTable">Criteria data table filled in this method</param>
		/// <param name="dtFieldsOutputSelectionInfo">output and selection table for query</param>
		/// <param name="pblnIsQueryRun">is call from RunQuery method of Analytical Queries</param>
		/// <returns></returns>
		private DataTable GetQueryResultDataTable(ExtractorInputDetail pobjQueryRunnableData,
			ref DataTable dtCriteriaTable, ref DataTable dtFieldsOutputSelectionInfo,
			bool pblnIsQueryRun)
		{
			//Check whether the infoset or query exist or not.
			string strInfosetQueryName = ((RunInfoQuery)pobjQueryRunnableData.RunInfo).InfosetQueryName;
			string strUserGroup = ((RunInfoQuery)pobjQueryRunnableData.RunInfo).UserGroup;
			string strWorkingArea = ((RunInfoQuery)pobjQueryRunnableData.RunInfo).WorkArea;
			string strListID = string.Empty;

			//Defining Instance of ContextSapProxy class with query contract
			ProxyInfosetsQueries objInfoSetsQueriesProgram = new ProxyInfosetsQueries(this.MobjSapConnector, MintUnicodeFactor);

			//Defining the output structure of table FIELDS
			ProxyInfosetsQueries.FPAIRSTable objInputTable = new ProxyInfosetsQueries.FPAIRSTable(MintUnicodeFactor);

			//Defining the output structure of table LDATA
			ProxyInfosetsQueries.LDATATable objLDataTable = new ProxyInfosetsQueries.LDATATable(MintUnicodeFactor);

			//Defining the output structure of table LISTDESC
			ProxyInfosetsQueries.LISTDESCTable objListDescTable = new ProxyInfosetsQueries.LISTDESCTable(MintUnicodeFactor);

			//Defining the output structure of table SELECTION_TABLE
			ProxyInfosetsQueries.SELECTION_TABLETable objSelectionTable = new ProxyInfosetsQueries.SELECTION_TABLETable(MintUnicodeFactor);

			//Variables for the query generation and RSAQ_REMOTE_QUERY_CALL SAP Functional Modules
			string strPersInd = string.Empty;
			string strProg = string.Empty;
			string strVariant = string.Empty;
			string strLogTable = string.Empty;
			string strResultListID = string.Empty;
			string strResultVariant = string.Empty;
			string strResultLogTable = string.Empty;
			bool blnDeleteQuery = false;

			//Check that user group is assigned to user or not
			DataTable dtblInfosetsQuery;

			//Check the query or infoset corresponding user group, 
			//if user group is exist.
			if (string.IsNullOrEmpty(strUserGroup))
			{
				dtblInfosetsQuery = GetInfoSetsList(strInfosetQueryName, strUserGroup, strWorkingArea);

				if (dtblInfosetsQuery == null || dtblInfosetsQuery.Rows.Count == 0 ||
					dtblInfosetsQuery.Select(InfoSetSearchResults.TableName.ToString() + " = '".ToString() + strInfosetQueryName + "'").Length == 0)
				{
					throw new SapExtractorException(string.Format(AthenaEngineResource.EXT_IDM_Infoset_Absent, strInfosetQueryName, MobjSapConnector.SystemName));
				}

				if (!CheckUserGroupAuthForInfosets(strInfosetQueryName, strWorkingArea))
				{
					throw new SapExtractorException(string.Format(AthenaEngineResource.EX_IDM_RunInfoset_Auth, strInfosetQueryName));
				}
			}
			else
			{
				dtblInfosetsQuery = GetQueryNameList(strInfosetQueryName, "*", strUserGroup, strWorkingArea, "x");

				if (dtblInfosetsQuery == null || dtblInfosetsQuery.Rows.Count == 0 ||
					dtblInfosetsQuery.Select(QuerySearchResults.TableName.ToString() + " = '".ToString() + strInfosetQueryName + "'").Length == 0)
				{
					throw new SapExtractorException(string.Format(AthenaEngineResource.EXT_IDM_Qry_Absent, strUserGroup, strInfosetQueryName, MobjSapConnector.SystemName));
				}

				if (!CheckUserGroupAuthForQueries(strInfosetQueryName, strUserGroup, strWorkingArea))
				{
					throw new SapExtractorException(string.Format(AthenaEngineResource.EX_IDM_RunQry_Auth, strInfosetQueryName));
				}
			}

			//Check if coming from any custom apps
			if(pblnIsQueryRun)
			{
				if (pobjQueryRunnableData.AppEdition.Equals(AppEdition.querySHUTTLEServerRunner))
				{
					this.MdtblAuthFieldsTable = pobjQueryRunnableData.FieldAuthorizationTable;
				}
                else if (pobjQueryRunnableData.AppEdition.Equals(AppEdition.querySHUTTLEWebService)
					|| pobjQueryRunnableData.AppEdition.Equals(AppEdition.querySHUTTLEServer))
				{
					if (pobjQueryRunnableData.ServerRunner != null)
					{
						this.MdtblAuthFieldsTable = pobjQueryRunnableData.ServerRunner.FieldsAuthorizationTable;
					}
				}
				else
				{
					this.MdtblAuthFieldsTable = AuthorizationFields.ReadAuthorizationFields();
				}

			}

			//Get the condition table for selected infoset query
			if (pobjQueryRunnableData.QueryResult == QueryResult.QueryRun && pobjQueryRunnableData.AppEdition == AppEdition.querySHUTTLEServerRunner)
				dtCriteriaTable = FieldList.GetDataTableFromXMLForInfosetQuery(pobjQueryRunnableData.SqlQueryText);
			else
			{
				FieldList objFieldList = pobjQueryRunnableData.FieldList;
				dtCriteriaTable = objFieldList.GetRunningWhereClauseForInfosetQuery();
			}

			//remove the leading and trailing single quote
			foreach (DataRow drCritrow in dtCriteriaTable.Rows)
			{
				string strCriteria = drCritrow[InfosetCriteriaFields.Criteria.ToString()].ToString();
				//Condition is not blank
				if (!(strCriteria.Trim().Length <= 0))
				{
					strCriteria = strCriteria.Substring(1);
					strCriteria = strCriteria.Remove(strCriteria.Length - 1).Trim();
					drCritrow[InfosetCriteriaFields.Criteria.ToString()] = strCriteria;
				}
			}

			// A distinct table of name, selection, output and existing-selection flags. Duplicate
			// criteria rows for one field, such as several conditions, become a single entry when
			// the query is generated.
			dtFieldsOutputSelectionInfo = dtCriteriaTable.DefaultView.ToTable(true, new string[] {
					InfosetCriteriaFields.Name.ToString(),
					InfosetCriteriaFields.Selection.ToString(),
					InfosetCriteriaFields.Output.ToString(),
					InfosetCriteriaFields.IsExistingSelection.ToString()
				});


			//Same functionality in Analytical Query as Dialog Query
			try
			{
				//Query Creation in Sap Server
				if (string.IsNullOrEmpty(strUserGroup))
				{
					#region ABAP Query creation
					ProxyInfosetsQueries.FIELDSTable objFieldsQueryList = new ProxyInfosetsQueries.FIELDSTable(MintUnicodeFactor);
					ProxyInfosetsQueries.SELECT_FIELDSTable objSelectFieldsQueryList = new ProxyInfosetsQueries.SELECT_FIELDSTable(MintUnicodeFactor);
					ProxyInfosetsQueries.SORT_FIELDSTable objSortFieldsQueryList = new ProxyInfosetsQueries.SORT_FIELDSTable(MintUnicodeFactor);

					for (int i = 0; i < dtFieldsOutputSelectionInfo.Rows.Count; i++)
					{
						if (Convert.ToBoolean(dtFieldsOutputSelectionInfo.Rows[i][InfosetCriteriaFields.Output.ToString()].ToString()))
						{
							ProxyInfosetsQueries.FIELDSStructure objFieldsQueryStructure = objFieldsQueryList.AddRow();
							objFieldsQueryStructure.NAME = dtFieldsOutputSelectionInfo.Rows[i][InfosetCriteriaFields.Name.ToString()].ToString();
						}

						if (Convert.ToBoolean(dtFieldsOutputSelectionInfo.Rows[i][InfosetCriteriaFields.Selection.ToString()].ToString())
							&& !Convert.ToBoolean(dtFieldsOutputSelectionInfo.Rows[i][InfosetCriteriaFields.IsExistingSelection.ToString()].ToString()))
						{
							ProxyInfosetsQueries.SELECT_FIELDSStructure objSelectFieldsQueryStructure = objSelectFieldsQueryList.AddRow();
							objSelectFieldsQueryStructure.NAME = dtFieldsOutputSelectionInfo.Rows[i][InfosetCriteriaFields.Name.ToString()].ToString();
						}
					}

					//add the fields corresponding to authorisations
					//for the fields of additional fields table creation at the time of sync
					if(pblnIsQueryRun)
					{
						for (int i = 0; i < pobjQueryRunnableData.MdtQueryNonOutputData.Rows.Count; i++)
						{
							string strFieldName = pobjQueryRunnableData.MdtQueryNonOutputData.Rows[i][QueryNonOutputDataFields.FieldName.ToString()].ToString();
							string[] arrFieldNames = strFieldName.Split(new char[] { '-' });
							//check for the authority with both table name and field name
							DataRow[] drAuthRows = MdtblAuthFieldsTable.Select(AuthorizationTableColumns.TableName.ToString() + "='"
									+ arrFieldNames[0] + "' and " + AuthorizationTableColumns.FieldName.ToString() + "='"
									+ arrFieldNames[1] + "'");
							if (drAuthRows.Length > 0)
							{
								ProxyInfosetsQueries.FIELDSStructure objAuthFieldsQueryStructure = objFieldsQueryList.AddRow();
								objAuthFieldsQueryStructure.NAME = strFieldName;
								pobjQueryRunnableData.MdtQueryNonOutputData.Rows[i][QueryNonOutputDataFields.IsAddedInOutPut.ToString()] = true;
							}
						}
					}


					objInfoSetsQueriesProgram.RSAQ_REMOTE_QUERY_GENERATION(out strLogTable,
																			out strVariant,
																			"x",
																			strInfosetQueryName,
																			strProg,
																			strWorkingArea,
																			objFieldsQueryList,
																			objSelectFieldsQueryList,
																			objSortFieldsQueryList);

					//If SAP catches the Exception after creating new Query but 
					//after that it does not return any output the 
					//deletion of created query logic would be skipped.
					blnDeleteQuery = true;
					#endregion
				}

				//Query Execution
				#region Query execution
				string strRFCWorkArea = string.Empty;
				string strRFSQuery = string.Empty;
				string strRFCUserGroup = string.Empty;

				if (string.IsNullOrEmpty(strUserGroup))
				{
					// The remote call takes a blank for the standard workspace and "X" for the
					// global one.
					strRFCWorkArea = string.IsNullOrEmpty(strWorkingArea) ? " " : "X";
					// For a generated query, the returned variant and log table take the place of
					// the user group and query name in the field list and run calls.
					strRFCUserGroup = strVariant;
					strRFSQuery = strLogTable;
				}
				else
				{
					strRFCWorkArea = string.IsNullOrEmpty(strWorkingArea) ? " " : "X";
					strRFCUserGroup = strUserGroup;		//the user group passed is null for personal queries
					strRFSQuery = strInfosetQueryName;
				}

				//Get selection data table
				DataRow[] drRows = dtCriteriaTable.Select(InfosetCriteriaFields.Selection.ToString() + " = 'True' And " 
					+ InfosetCriteriaFields.Criteria.ToString() + " <> ''");
				if (drRows.Length > 0)
				{
					ProxyInfosetsQueries.FIELDSTable_QUERY_FIELDLIST objFieldsList = new ProxyInfosetsQueries.FIELDSTable_QUERY_FIELDLIST(MintUnicodeFactor);
					ProxyInfosetsQueries.SEL_FIELDSTable objSelFieldsTable = new ProxyInfosetsQueries.SEL_FIELDSTable(MintUnicodeFactor);

					objInfoSetsQueriesProgram.RSAQ_REMOTE_QUERY_FIELDLIST(strRFSQuery, strRFCUserGroup, strRFCWorkArea, objFieldsList, objSelFieldsTable);
					if (objSelFieldsTable != null && objSelFieldsTable.RowCount > 0)
					{
						// SPName is added only when there are selection fields to map. Later code
						// must not assume this column exists.
						dtCriteriaTable.Columns.Add(InfosetCriteriaFields.SPName.ToString(), System.Type.GetType("System.String"));
						foreach (DataRow dr in drRows)
						{
							strListID = string.Empty;
							//loop to check if field name is present in the description table
							for (int count = 0; count < objSelFieldsTable.RowCount; count++)
							{
								if (objSelFieldsTable.Rows[count].FNAME.Trim().Equals(dr[InfosetCriteriaFields.Name.ToString()].ToString()))
								{
									strListID = objSelFieldsTable.Rows[count].SPNAME;
									break;
								}
							}
							//loop to check if field name is present in the description table
							if (string.IsNullOrEmpty(strListID))
							{
								for (int count = 0; count < objSelFieldsTable.RowCount; count++)
								{
									if (objSelFieldsTable.Rows[count].SPNAME.Trim().Equals(dr[InfosetCriteriaFields.Name.ToString()].ToString()))
									{
										strListID = objSelFieldsTable.Rows[count].SPNAME;
										break;
									}
								}
							}

							if (!string.IsNullOrEmpty(strListID))
							{
								dr[InfosetCriteriaFields.SPName.ToString()] = strListID;

								ProxyInfosetsQueries.SELECTION_TABLEStructure objRangeTable = objSelectionTable.AddRow();
								objRangeTable.SELNAME = dr[InfosetCriteriaFields.SPName.ToString()].ToString();
								objRangeTable.KIND = dr[InfosetCriteriaFields.Kind.ToString()].ToString();
								Operator enumRangeOption = Operator.EQ;
								ValueSign enumSign = ValueSign.I;

								GetRangeOptionForOperator(out enumRangeOption, out enumSign,
															dr[InfosetCriteriaFields.NotOperator.ToString()].ToString(),
															dr[InfosetCriteriaFields.Operator.ToString()].ToString());

								objRangeTable.SIGN = enumSign.ToString();
								objRangeTable.OPTION1 = enumRangeOption.ToString();

								string strLow = string.Empty;
								string[] arrRangeValues;

								switch (enumRangeOption)
								{
									case Operator.BT:
									case Operator.NB:
										arrRangeValues = GetRangeValues(dr[InfosetCriteriaFields.Criteria.ToString()].ToString());
										objRangeTable.LOW = arrRangeValues[0];
										objRangeTable.HIGH = arrRangeValues[1];
										break;
									// An IN list becomes one EQ row per comma-separated value, all
									// with the same sign. Quotes are removed, so values that
									// contain commas or quotes cannot be expressed.
									case Operator.IN:
										strLow = string.Empty;

										//Seperator in this case is ','
										//Remove single quote from values
										string[] arrTokenizedCriteria = dr[InfosetCriteriaFields.Criteria.ToString()].ToString().Split(new char[] { ',' });
										for (int counter = 0; counter < arrTokenizedCriteria.Length; counter++)
										{
											strLow = arrTokenizedCriteria[counter];
											strLow = strLow.Replace("'", "");
											if (counter > 0)
											{
												objRangeTable = objSelectionTable.AddRow();
											}
											objRangeTable.OPTION1 = Operator.EQ.ToString();
											objRangeTable.SIGN = enumSign.ToString();
											objRangeTable.SELNAME = dr[InfosetCriteriaFields.SPName.ToString()].ToString();
											objRangeTable.KIND = dr[InfosetCriteriaFields.Kind.ToString()].ToString();
											objRangeTable.LOW = strLow;
											objRangeTable.HIGH = string.Empty;
										}
										break;
									case Operator.NP:
										//Pattern is passed as a single value
									default:
										objRangeTable.LOW = dr[InfosetCriteriaFields.Criteria.ToString()].ToString();
										objRangeTable.HIGH = string.Empty;
										break;
								}
							}
						}
					}
				}

				// The row count caps how many records the system returns.
				objInfoSetsQueriesProgram.RSAQ_REMOTE_QUERY_CALL(out strPersInd,
															out strResultListID,
															out strResultVariant,
															out strResultLogTable,
															"X",
															pobjQueryRunnableData.RowCount,	//Fetch only these records
															string.Empty,
															strRFSQuery,
															"X",
															strRFCUserGroup,
															string.Empty,
															strRFCWorkArea,
															objInputTable,
															objLDataTable,
															objListDescTable,
															objSelectionTable);
				#endregion
			}
			catch (ERPException objERPException)
			{
				//Catch user non existence
				//reconnect to system if there occurs any error related to query
				MobjSapConnector.CloseConnection(false);
				MobjSapConnector.OpenConnection();
				string strExceptionMessage = string.Empty;
				if (objERPException.ABAPException.Trim().Length > 0)
				{
					strExceptionMessage = objERPException.ABAPException.Trim();
				}
				else
				{
					strExceptionMessage = objERPException.Message.Trim();
				}

				// NO_DATA_SELECTED is not an error. The method goes on to FillResultDataTable and
				// returns a table with no rows.
				if (!(string.Compare(strExceptionMessage, "NO_DATA_SELECTED", true) == 0))
					throw new SapExtractorException(FormattedMessage(strExceptionMessage, string.Empty, string.Empty, MobjSapConnector.SystemName));
			}
			catch (Exception objAnyException)
			{
				log.Error("Exception caught while getting query result data table", objAnyException);
				MobjSapConnector.CloseConnection(false);
				MobjSapConnector.OpenConnection();

				if (!(string.Compare(objAnyException.Message, "NO_DATA_SELECTED", true) == 0))
					throw new SapExtractorException(FormattedMessage(objAnyException.Message.ToString(), string.Empty, string.Empty, MobjSapConnector.SystemName));
			}
			finally
			{
				//Delete query
				if (blnDeleteQuery)
					DeleteCreatedQuery(strWorkingArea, objInfoSetsQueriesProgram, strLogTable, strVariant);
			}

			return FillResultDataTable(objLDataTable, objListDescTable, strResultListID);
		}

		/// <summary>
		/// Fill the infoset result data table
		/// </summary>
		/// <param name="objLDataTable">LData table</param>
		/// <param name="objListDescTable">List Description table</param>
		/// <param name="pstrListID">List ID of the result</param>
		/// <returns>InfoSet Result Data table</returns>
		private DataTable FillResultDataTable(ProxyInfosetsQueries.LDATATable objLDataTable, ProxyInfosetsQueries.LISTDESCTable objListDescTable, string pstrListID)
		{
			DataTable dtblResult = new DataTable("Result");

			// Only LISTDESC rows whose list ID matches the call's result list ID, ignoring case,
			// become columns. Each column is named "FNAMENEW<separator>FNAMEINT", and the ordering
			// and authorisation code later split on that separator.
			pstrListID = pstrListID.ToUpper();
			for (int count = 0; count < objListDescTable.RowCount; count++)
			{
				if (objListDescTable.Rows[count].LID.ToUpper().Equals(pstrListID))
				{
					DataColumn dtTemp = null;
					dtTemp = new DataColumn(objListDescTable.Rows[count].FNAMENEW + MstrSapResultSeprator + 
											objListDescTable.Rows[count].FNAMEINT, System.Type.GetType("System.String"));
					dtblResult.Columns.Add(dtTemp);
				}
			}

			int intStartIndex = 0;
			int intValueLength = 0;
			int intColumnIndex = 0;
			int intInputCounter = 0;
			string strInputRow = string.Empty;
			string strInputColumData = string.Empty;
			bool blnIsStreaming = true;

			if (objLDataTable.RowCount > 0)
			{
				object[] objRow = new object[dtblResult.Columns.Count];

				while (blnIsStreaming)
				{
					// LDATA is a length-prefixed stream: each value is a three-digit length, one
					// separator character, the value itself, then one more separator. Example:
					// "005:ABCDE," gives the value ABCDE and moves the start index by 4 + 5 + 1 =
					// 10. Each line is padded to 1050 so Substring cannot run past a short line.
					strInputRow = objLDataTable.Rows[intInputCounter].LINE.PadRight(1050);
					string strLengthString = strInputRow.Substring(intStartIndex, 3);
					// Three blanks mark the end of the data on this line. Reading moves to the
					// next LDATA line at index 0, or stops after the last line.
					if (strLengthString.Equals("   "))
					{
						if (intInputCounter < objLDataTable.RowCount - 1)
						{
							intInputCounter++;
							intStartIndex = 0;
						}
						else
						{
							blnIsStreaming = false;
						}
					}
					else if (strLengthString.Equals("/  "))
					{
						//Query Criteria determines the number 
						//of records to be fetched
						//Record size is limited thru Max Rows 
						//parameter in it
						blnIsStreaming = false;
					}
					else
					{
						// A value may not continue across lines. The column counter only advances
						// after a value, so each record fills the columns in the order LISTDESC
						// gave them.
						intValueLength = Convert.ToInt32(strLengthString);
						intStartIndex += 4;
						strInputColumData = strInputRow.Substring(intStartIndex, intValueLength);
						objRow[intColumnIndex] = strInputColumData;
						intStartIndex = intStartIndex + intValueLength + 1;

						//When one record is completed
						if (intColumnIndex == dtblResult.Columns.Count - 1)
						{
							dtblResult.Rows.Add(objRow);
							objRow = new object[dtblResult.Columns.Count];
							intColumnIndex = 0;
						}
						else
						{
							intColumnIndex++;
						}
					}
				}
			}
			return dtblResult;
		}

		/// <summary>
		/// Removes every result row whose value in an authorisation-controlled column fails
		/// CheckFieldValueAuthorization. Each column name must contain the result separator,
		/// because both halves are read without a length check.
		/// </summary>
		private void FilterResultByAuthorization(DataTable pdtResult)
		{
            //to avoid loop entry if no field in additional fields table
            bool blnfieldLoopFlag = false;
            
            for (int i = 0; i < pdtResult.Columns.Count; i++)
            {
                string strFieldName = pdtResult.Columns[i].ToString();

                string strFirstFieldName = strFieldName.Split(new char[] { MstrSapResultSeprator.ToCharArray()[0] })[0];
                string[] arrFieldNames = strFirstFieldName.Split(new char[] { '-' });

                string strSecondFieldName = strFieldName.Split(new char[] { MstrSapResultSeprator.ToCharArray()[0] })[1];
                string[] arrSecFieldNames = strSecondFieldName.Split(new char[] { '-' });

                blnfieldLoopFlag = false;
                string strFilterString;
				//Clearing data from Priortity 1 auth-fields
                if (arrFieldNames.Length > 1)
                {
                    strFilterString = AuthorizationTableColumns.TableName.ToString() + " = '"
                        + arrFieldNames[0] + "' AND "
                        + AuthorizationTableColumns.FieldName.ToString() + " = '"
                        + arrFieldNames[1] + "'";
                    DataRow[] drAuthRows = MdtblAuthFieldsTable.Select(strFilterString);

                    if (drAuthRows.Length > 0)
                    {
                        blnfieldLoopFlag = true;

                        DataView dtvResult = pdtResult.DefaultView;
                        // Each distinct value is checked once. Every row that holds a denied value
                        // is then removed, so an empty result table stays empty.
                        DataTable dtUniqueValues = dtvResult.ToTable(true, strFieldName);
                        for (int j = 0; j < dtUniqueValues.Rows.Count; j++)
                        {
                            string strValue = dtUniqueValues.Rows[j][strFieldName].ToString();
                            bool blnAuthFlag = CheckFieldValueAuthorization(arrFieldNames[0], arrFieldNames[1], strValue, MdtblAuthFieldsTable);

                            if (!blnAuthFlag)
                            {
                                //get the rows having unauthorised value
                                DataRow[] drResultRows = pdtResult.Select("[" + strFieldName + "]='" + strValue.Replace("'", "''") + "'");
                                foreach (DataRow dr in drResultRows)
                                {
                                    pdtResult.Rows.Remove(dr);
                                }
                            }
                        }
                    }
                }
				//Clearing data from Priortity 1 auth-fields
				if (arrSecFieldNames.Length > 1 && !blnfieldLoopFlag)
				{
					strFilterString = AuthorizationTableColumns.TableName.ToString() + " = '"
						+ arrSecFieldNames[0] + "' AND "
						+ AuthorizationTableColumns.FieldName.ToString() + " = '"
						+ arrSecFieldNames[1] + "'";
					DataRow[] drAuthRows = MdtblAuthFieldsTable.Select(strFilterString);

					if (drAuthRows.Length > 0)
					{
						DataView dtvResult = pdtResult.DefaultView;
						DataTable dtUniqueValues = dtvResult.ToTable(true, strFieldName);
						for (int j = 0; j < dtUniqueValues.Rows.Count; j++)
						{
							string strValue = dtUniqueValues.Rows[j][strFieldName].ToString();
							bool blnAuthFlag = CheckFieldValueAuthorization(arrSecFieldNames[0], arrSecFieldNames[1], strValue, MdtblAuthFieldsTable);

							if (!blnAuthFlag)
							{
								//get the rows having unauthorised value
								DataRow[] drResultRows = pdtResult.Select("[" + strFieldName + "]='" + strValue.Replace("'", "''") + "'");
								foreach (DataRow dr in drResultRows)
								{
									pdtResult.Rows.Remove(dr);
								}
							}
						}
					}
				}
			}
        }

        /// <summary>
        /// Delete the created query
        /// </summary>
        /// <param name="strWorkSpace">Work space of the query</param>
        /// <param name="objSapContext">SAP proxy</param>
        /// <param name="strQueryName">Query name</param>
        /// <param name="strUserGroup">User group</param>
        private void DeleteCreatedQuery(string strWorkSpace, ProxyInfosetsQueries objSapContext, string strQueryName, string strUserGroup)
		{
			try
			{
                objSapContext.RSAQ_REMOTE_QUERY_DELETE(strQueryName, strUserGroup, strWorkSpace, string.Empty);
			}
			catch (ERPException objERPException)
			{
				log.Error("ERP Exception caught while deleting the wuery created", objERPException);
				MobjSapConnector.CloseConnection(false);
				MobjSapConnector.OpenConnection();
				string strExceptionMessage = string.Empty;
				if (objERPException.ABAPException.Trim().Length > 0)
				{
					strExceptionMessage = objERPException.ABAPException.Trim();
				}
				else
				{
					strExceptionMessage = objERPException.Message.Trim();
				}

				throw new SapExtractorException(strExceptionMessage);
			}
			catch (Exception objAnyException)
			{
				log.Error("Exception caught while deleting query created", objAnyException);
				MobjSapConnector.CloseConnection(false);
				MobjSapConnector.OpenConnection();
				throw new SapExtractorException(objAnyException.Message.ToString());
			}
		}

        /// <summary>
        /// Assign value to InfoSet List data
        /// </summary>
        /// <param name="pobjFuncAreaCatalogTable">InfoSet List retrived from SAP RFC</param>
        /// <param name="pdtInfoSetCatalog">List of InfoSet</param>
        private static void FillInfoSetListData(ProxyInfosetsQueries.FUNCAREACATALOGTable pobjFuncAreaCatalogTable,
												ref DataTable pdtInfoSetCatalog)
		{
			for (int count = 0; count < pobjFuncAreaCatalogTable.RowCount; count++)
			{
				DataRow drRow = pdtInfoSetCatalog.NewRow();
				drRow[InfoSetSearchResults.TableName.ToString()] = pobjFuncAreaCatalogTable.Rows[count].CLAS.Trim();
				drRow[InfoSetSearchResults.TableDesc.ToString()] = pobjFuncAreaCatalogTable.Rows[count].CTEXT.Trim();
				pdtInfoSetCatalog.Rows.Add(drRow);
			}
		}

        /// <summary>
        /// Create coluns for InfoSet name list
        /// </summary>
        /// <param name="pdtInfoSetCatalog">List of InfoSet</param>
        private static void CreateInfoSetNameColumns(ref DataTable pdtInfoSetCatalog)
		{
			pdtInfoSetCatalog = new System.Data.DataTable("InfoSetsList");
			pdtInfoSetCatalog.Columns.Add(InfoSetSearchResults.TableName.ToString(), typeof(string));
			pdtInfoSetCatalog.Columns.Add(InfoSetSearchResults.TableDesc.ToString(), typeof(string));
		}

		/// <summary>
		/// Assign value to Query field meta data
		/// </summary>
		/// <param name="pobjfields">Query Fields retrived from SAP RFC</param>
		/// <param name="pobjSelFieldsTable">Query Selection Fields retrived from SAP RFC</param>
		/// <param name="pdtblFieldsTable">Metadat of query fields</param>
		private static void FillQueryFieldData(ProxyInfosetsQueries.FIELDSTable_QUERY_FIELDLIST pobjfields, ProxyInfosetsQueries.SEL_FIELDSTable pobjSelFieldsTable,
			ref DataTable pdtblFieldsTable)
		{
			string strDesc = string.Empty;
			//Modified code to insert logic for selection field description
			for (int count = 0; count < pobjSelFieldsTable.RowCount; count++)
			{
				string strFieldName = string.Empty;

				// A selection row with no field name is kept only when it is obligatory, and then
				// it uses its parameter name. An obligatory row replaces an earlier row of the
				// same name. A non-obligatory duplicate is skipped.
				if ((pobjSelFieldsTable.Rows[count].FNAME.Trim().Length == 0)
					&& (string.Compare(pobjSelFieldsTable.Rows[count].OBLIGATORY, "x", StringComparison.InvariantCultureIgnoreCase) != 0))
				{
					//Discard this row
					continue;
				}

				if (pobjSelFieldsTable.Rows[count].FNAME.Trim().Length != 0)
				{
					strFieldName = pobjSelFieldsTable.Rows[count].FNAME.Trim();
				}
				else
				{
					strFieldName = pobjSelFieldsTable.Rows[count].SPNAME.Trim();
				}

				if (pdtblFieldsTable.Rows.Count > 0)
				{
					DataRow[] drDuplicate = pdtblFieldsTable.Select(InfoSetQueryFieldMetaData.FieldName.ToString() + " = '" + strFieldName + "'");
					if (drDuplicate.Length > 0)
					{
						if (string.Compare(pobjSelFieldsTable.Rows[count].OBLIGATORY, "x", StringComparison.InvariantCultureIgnoreCase) == 0)
						{
							//The existing value must be removed
							//Because we want the latest value, for the above condition
							//And because PREPARE_FIELD_INFO 
							//(Program: RSAQ_FUNCAREA_DEFINE, which has been used to bring the results) 
							//can contain duplicate entry, for the above condition
							pdtblFieldsTable.Rows.Remove(drDuplicate[0]);
						}
						else
						{
							continue;
						}
					}
				}

				DataRow dtrBlankRow = pdtblFieldsTable.NewRow();
				strDesc = string.Empty;
				dtrBlankRow[InfoSetQueryFieldMetaData.FieldName.ToString()] = strFieldName;
				strDesc = pobjSelFieldsTable.Rows[count].FTEXT.Trim();
				if (string.IsNullOrEmpty(strDesc))
				{
					strDesc = strFieldName;
				}
				dtrBlankRow[InfoSetQueryFieldMetaData.FieldDesc.ToString()] = GetFieldDescription(strDesc);
				dtrBlankRow[InfoSetQueryFieldMetaData.FieldSize.ToString()] = ((string.IsNullOrEmpty(pobjSelFieldsTable.Rows[count].LENGTH.Trim())) ? "0" : pobjSelFieldsTable.Rows[count].LENGTH.Trim());
				dtrBlankRow[InfoSetQueryFieldMetaData.FieldType.ToString()] = ConvertABAPTypeToDotNotType(pobjSelFieldsTable.Rows[count].TYPE.Trim());
				dtrBlankRow[InfoSetQueryFieldMetaData.FieldGroup.ToString()] = string.Empty;
				dtrBlankRow[InfoSetQueryFieldMetaData.FieldGroupNumber.ToString()] = string.Empty;
				dtrBlankRow[InfoSetQueryFieldMetaData.FieldSapType.ToString()] = pobjSelFieldsTable.Rows[count].TYPE.Trim();
				dtrBlankRow[InfoSetQueryFieldMetaData.FieldSelection.ToString()] = true;
				dtrBlankRow[InfoSetQueryFieldMetaData.FieldOutput.ToString()] = false;
				dtrBlankRow[InfoSetQueryFieldMetaData.IsSelectionOnly.ToString()] = true;

				dtrBlankRow[InfoSetQueryFieldMetaData.Kind.ToString()] = pobjSelFieldsTable.Rows[count].KIND;

				if (string.Compare(pobjSelFieldsTable.Rows[count].OBLIGATORY, "x", StringComparison.InvariantCultureIgnoreCase) == 0)
				{
					dtrBlankRow[InfoSetQueryFieldMetaData.Obligatory.ToString()] = true;
				}
				else
				{
					dtrBlankRow[InfoSetQueryFieldMetaData.Obligatory.ToString()] = false;
				}

				pdtblFieldsTable.Rows.Add(dtrBlankRow);
			}

			//Move fields from Additional Field to Query Title
			for (int count = 0; count < pobjfields.RowCount; count++)
			{
				string strFieldName = pobjfields.Rows[count].NAME.Trim();
				//Discard blank field name
				if (strFieldName.Length == 0)
				{
					continue;
				}

				DataRow[] drDuplicate = pdtblFieldsTable.Select(InfoSetQueryFieldMetaData.FieldName.ToString() + " = '" + strFieldName + "'");
				if (drDuplicate.Length == 0)
				{
					//Add the output fields which are not added in the SEL_FIELD result
					//Blank field returns as a field (with 0 length and only name field has value), hence remove it
					if (pobjfields.Rows[count].OLENG.Trim().Length > 0 && Convert.ToInt32(pobjfields.Rows[count].OLENG.Trim()) != 0)
					{
						//Add
						DataRow dtrBlankRow = pdtblFieldsTable.NewRow();
						dtrBlankRow[InfoSetQueryFieldMetaData.FieldName.ToString()] = pobjfields.Rows[count].NAME.Trim();
						dtrBlankRow[InfoSetQueryFieldMetaData.FieldSize.ToString()] = pobjfields.Rows[count].OLENG.Trim();
						dtrBlankRow[InfoSetQueryFieldMetaData.FieldType.ToString()] = ConvertABAPTypeToDotNotType(pobjfields.Rows[count].TYPE.Trim());
						dtrBlankRow[InfoSetQueryFieldMetaData.FieldGroup.ToString()] = string.Empty;
						dtrBlankRow[InfoSetQueryFieldMetaData.FieldGroupNumber.ToString()] = string.Empty;
						dtrBlankRow[InfoSetQueryFieldMetaData.FieldSapType.ToString()] = pobjfields.Rows[count].TYPE.Trim();
						dtrBlankRow[InfoSetQueryFieldMetaData.FieldSelection.ToString()] = false;
						dtrBlankRow[InfoSetQueryFieldMetaData.FieldOutput.ToString()] = true;
						dtrBlankRow[InfoSetQueryFieldMetaData.IsSelectionOnly.ToString()] = false;

						dtrBlankRow[InfoSetQueryFieldMetaData.Kind.ToString()] = "S";
						dtrBlankRow[InfoSetQueryFieldMetaData.Obligatory.ToString()] = false;

						pdtblFieldsTable.Rows.Add(dtrBlankRow);
					}
				}
				else
				{
					//Update the output fields which are added in the SEL_FIELD result
					foreach (DataRow drRows in drDuplicate)
					{
						drRows[InfoSetQueryFieldMetaData.FieldOutput.ToString()] = true;
						drRows[InfoSetQueryFieldMetaData.IsSelectionOnly.ToString()] = false;
					}
				}
			}
			ManageAdditionalFields(ref pdtblFieldsTable);
		}

        /// <summary>
        /// Convert ABAP Data types to .Net Managed Data Type
        /// </summary>
        /// <param name="pstrABAPDataType">ABAP type</param>
        /// <returns>.Net Data Type</returns>
        private static string ConvertABAPTypeToDotNotType(string pstrABAPDataType)
		{
			// Unknown ABAP types map to an empty string rather than failing.
			switch (pstrABAPDataType.ToUpper())
			{
				case "I":
				case "B":
					return "Int32";
				case "P":
					return "Decimal";
				case "C":
				case "X":
				case "N":
					return "String";
				case "D":
					return "Date";
				case "T":
					return "Time";
				case "F":
					return "Double";
				default:
					return string.Empty;
			}
		}

        /// <summary>
        /// Get Field description after the leading 'D' prefix
        /// </summary>
        /// <param name="pstrFTEXTValue">FTEXT Value from result</param>
        /// <returns>Extacted Field description</returns>
        private static string GetFieldDescription(string pstrFTEXTValue)
		{
			// The text after an eight-character "D       " prefix is the description. A lone "."
			// becomes empty so FillEmptyDesc can fill it in later.
			if (!string.IsNullOrEmpty(pstrFTEXTValue) &&
				pstrFTEXTValue.StartsWith("D       ") && pstrFTEXTValue.Length > 8)
			{
				pstrFTEXTValue = pstrFTEXTValue.Substring(8);

				if (string.Compare(pstrFTEXTValue, ".") == 0)
				{
					pstrFTEXTValue = string.Empty;
				}
			}

			return pstrFTEXTValue;
		}

		/// <summary>
		/// Assign value to InfoSet field meta data
		/// </summary>
		/// <param name="pobjFieldListTable">InfoSet Fields retrived from SAP RFC</param>
		/// <param name="pobjGroupListTable">InfoSet Group List retrived from SAP RFC</param>
		/// <param name="pobjSelFieldsTable">InfoSet Selection Fields retrived from SAP RFC</param>
		/// <param name="pdtblFieldsTable">Metadat of InfoSet</param>
		private static void FillInfoSetFieldData(ProxyInfosetsQueries.FIELDLISTTable pobjFieldListTable, 
			ProxyInfosetsQueries.GROUP_LISTTable pobjGroupListTable,
			ProxyInfosetsQueries.SEL_FIELDSTable pobjSelFieldsTable,
			ref DataTable pdtblFieldsTable)
		{
			string strDesc = string.Empty;

			for (int count = 0; count < pobjFieldListTable.RowCount; count++)
			{
				//Skip blank and already added fields
				string strFieldName = pobjFieldListTable.Rows[count].NAME.Trim();
				if (strFieldName.Length == 0
					|| pdtblFieldsTable.Select(InfoSetQueryFieldMetaData.FieldName.ToString() + " = '" + strFieldName + "'").Length > 0)
				{
					continue;
				}

                if (pobjFieldListTable.Rows[count].OLENG.Trim().Length != 0 && Convert.ToInt32(pobjFieldListTable.Rows[count].OLENG.Trim()) != 0)
				{
					DataRow dtrBlankRow = pdtblFieldsTable.NewRow();
					dtrBlankRow[InfoSetQueryFieldMetaData.IsSelectionOnly.ToString()] = false;
					dtrBlankRow[InfoSetQueryFieldMetaData.FieldName.ToString()] = strFieldName;
					strDesc = string.Empty;
					strDesc = pobjFieldListTable.Rows[count].FTEXT.Trim();
					if (string.IsNullOrEmpty(strDesc))
					{
						strDesc = strFieldName;
					}
					dtrBlankRow[InfoSetQueryFieldMetaData.FieldDesc.ToString()] = strDesc;
					dtrBlankRow[InfoSetQueryFieldMetaData.FieldSize.ToString()] = pobjFieldListTable.Rows[count].OLENG.Trim();
					dtrBlankRow[InfoSetQueryFieldMetaData.FieldType.ToString()] = ConvertABAPTypeToDotNotType(pobjFieldListTable.Rows[count].TYPE.Trim());
					dtrBlankRow[InfoSetQueryFieldMetaData.FieldGroup.ToString()] = GetGroupDesc(pobjGroupListTable, pobjFieldListTable.Rows[count].NUMB.Trim());
					dtrBlankRow[InfoSetQueryFieldMetaData.FieldGroupNumber.ToString()] = pobjFieldListTable.Rows[count].NUMB.Trim();
					dtrBlankRow[InfoSetQueryFieldMetaData.FieldSapType.ToString()] = pobjFieldListTable.Rows[count].TYPE.Trim();
					dtrBlankRow[InfoSetQueryFieldMetaData.FieldSelection.ToString()] = false;

					dtrBlankRow[InfoSetQueryFieldMetaData.Kind.ToString()] = "S";
					dtrBlankRow[InfoSetQueryFieldMetaData.Obligatory.ToString()] = false;

					dtrBlankRow[InfoSetQueryFieldMetaData.FieldOutput.ToString()] = false;

					pdtblFieldsTable.Rows.Add(dtrBlankRow);
				}
			}

			for (int count = 0; count < pobjSelFieldsTable.RowCount; count++)
			{
				bool blnNotUnique = true;

				string strFieldName = string.Empty;
				if (!((pobjSelFieldsTable.Rows[count].FNAME.Trim().Length == 0)
					&& (string.Compare(pobjSelFieldsTable.Rows[count].OBLIGATORY, "x", StringComparison.InvariantCultureIgnoreCase) != 0)))
				{
					if (pobjSelFieldsTable.Rows[count].FNAME.Trim().Length != 0)
					{
						strFieldName = pobjSelFieldsTable.Rows[count].FNAME.Trim();
					}
					else
					{
						strFieldName = pobjSelFieldsTable.Rows[count].SPNAME.Trim();
					}

					if (pdtblFieldsTable.Rows.Count > 0)
					{
						DataRow[] drDuplicate = pdtblFieldsTable.Select(InfoSetQueryFieldMetaData.FieldName.ToString() + " = '" + strFieldName + "'");
						if (drDuplicate.Length > 0)
						{
							if (string.Compare(pobjSelFieldsTable.Rows[count].OBLIGATORY, "x", StringComparison.InvariantCultureIgnoreCase) == 0)
							{
								//The existing value must be removed
								//Because we want the latest value, for the above condition
								//And because PREPARE_FIELD_INFO 
								//(Program: RSAQ_FUNCAREA_DEFINE, which has been used to bring the joining fields)
								//can contain duplicate entry, for the above condition
								pdtblFieldsTable.Rows.Remove(drDuplicate[0]);
							}
							else
							{
								//Because it is already there
								blnNotUnique = false;
							}
						}
					}

					if (blnNotUnique)
					{
						DataRow dtrBlankRow = pdtblFieldsTable.NewRow();
						dtrBlankRow[InfoSetQueryFieldMetaData.IsSelectionOnly.ToString()] = true;
						dtrBlankRow[InfoSetQueryFieldMetaData.FieldName.ToString()] = strFieldName;
						strDesc = string.Empty;
						strDesc = pobjSelFieldsTable.Rows[count].FTEXT.Trim();
						if (string.IsNullOrEmpty(strDesc))
						{
							strDesc = strFieldName;
						}
						dtrBlankRow[InfoSetQueryFieldMetaData.FieldDesc.ToString()] = strDesc;
						dtrBlankRow[InfoSetQueryFieldMetaData.FieldSize.ToString()] = ((string.IsNullOrEmpty(pobjSelFieldsTable.Rows[count].LENGTH.Trim()) ? "0" : pobjSelFieldsTable.Rows[count].LENGTH.Trim()));
						dtrBlankRow[InfoSetQueryFieldMetaData.FieldType.ToString()] = ConvertABAPTypeToDotNotType(pobjSelFieldsTable.Rows[count].TYPE.Trim());
						dtrBlankRow[InfoSetQueryFieldMetaData.FieldGroup.ToString()] = string.Empty;
						dtrBlankRow[InfoSetQueryFieldMetaData.FieldGroupNumber.ToString()] = string.Empty;
						dtrBlankRow[InfoSetQueryFieldMetaData.FieldSapType.ToString()] = pobjSelFieldsTable.Rows[count].TYPE.Trim();
						dtrBlankRow[InfoSetQueryFieldMetaData.FieldSelection.ToString()] = true;

						dtrBlankRow[InfoSetQueryFieldMetaData.Kind.ToString()] = pobjSelFieldsTable.Rows[count].KIND;
						if (string.Compare(pobjSelFieldsTable.Rows[count].OBLIGATORY, "x", StringComparison.InvariantCultureIgnoreCase) == 0)
						{
							dtrBlankRow[InfoSetQueryFieldMetaData.Obligatory.ToString()] = true;
						}
						else
						{
							dtrBlankRow[InfoSetQueryFieldMetaData.Obligatory.ToString()] = false;
						}
						dtrBlankRow[InfoSetQueryFieldMetaData.FieldOutput.ToString()] = false;

						pdtblFieldsTable.Rows.Add(dtrBlankRow);
					}
				}
			}

			ManageAdditionalFields(ref pdtblFieldsTable);
		}

        /// <summary>
        /// To move text and hr fields at the end of the results in data table
        /// </summary>
        /// <param name="pdtblFieldsTable">Field list</param>
        private static void ManageAdditionalFields(ref DataTable pdtblFieldsTable)
		{
			//To display "text & hr related fields at the end of field list"
			DataRow[] drFields = pdtblFieldsTable.Select(
				string.Format("({0} LIKE 'TEXT_%') OR ({0} LIKE 'SYHR_%')", InfoSetQueryFieldMetaData.FieldName.ToString())
				, InfoSetQueryFieldMetaData.FieldName.ToString());
				
			DataRow drNewRow;
			foreach (DataRow dr in drFields)
			{
				drNewRow = pdtblFieldsTable.NewRow();
				drNewRow.ItemArray = dr.ItemArray;
				pdtblFieldsTable.Rows.Remove(dr);
				pdtblFieldsTable.Rows.Add(drNewRow);
			}
		}

		/// <summary>
		/// Get group description of the given group number
		/// </summary>
		/// <param name="pobjGroupListTable">Group List</param>
		/// <param name="pstrGroupNumber">Group Number</param>
		/// <returns>Field Group Description</returns>
		private static string GetGroupDesc(ProxyInfosetsQueries.GROUP_LISTTable pobjGroupListTable, string pstrGroupNumber)
		{
			for (int count = 0; count < pobjGroupListTable.RowCount; count++)
			{
				// Group numbers are compared exactly, with no trimming of the table value. No
				// match gives an empty description.
				if (pstrGroupNumber.Equals(pobjGroupListTable.Rows[count].NUMB))
				{
					return pobjGroupListTable.Rows[count].NUMBT;
				}
			}

			return string.Empty;
		}

		/// <summary>
		/// Create InfoSet Field columns
		/// </summary>
		/// <param name="pdtblFieldsTable">Field Column table</param>
		private static void CreateInfoSetFieldsColumns(ref DataTable pdtblFieldsTable)
		{
			pdtblFieldsTable.Columns.Add(InfoSetQueryFieldMetaData.IsSelectionOnly.ToString(), typeof(bool));
			pdtblFieldsTable.Columns.Add(InfoSetQueryFieldMetaData.FieldName.ToString(), typeof(string));
			pdtblFieldsTable.Columns.Add(InfoSetQueryFieldMetaData.FieldDesc.ToString(), typeof(string));
			pdtblFieldsTable.Columns.Add(InfoSetQueryFieldMetaData.FieldSize.ToString(), typeof(string));
			pdtblFieldsTable.Columns.Add(InfoSetQueryFieldMetaData.FieldType.ToString(), typeof(string));
			pdtblFieldsTable.Columns.Add(InfoSetQueryFieldMetaData.FieldGroup.ToString(), typeof(string));
			pdtblFieldsTable.Columns.Add(InfoSetQueryFieldMetaData.FieldGroupNumber.ToString(), typeof(string));
			pdtblFieldsTable.Columns.Add(InfoSetQueryFieldMetaData.FieldSelection.ToString(), typeof(bool));
			pdtblFieldsTable.Columns.Add(InfoSetQueryFieldMetaData.FieldOutput.ToString(), typeof(bool));
			pdtblFieldsTable.Columns.Add(InfoSetQueryFieldMetaData.FieldSapType.ToString(), typeof(string));

			pdtblFieldsTable.Columns.Add(InfoSetQueryFieldMetaData.Kind.ToString(), typeof(string));
			pdtblFieldsTable.Columns.Add(InfoSetQueryFieldMetaData.Obligatory.ToString(), typeof(bool));
		}

		/// <summary>
		/// Create Query Field Columns
		/// </summary>
		/// <param name="pdtQueryNameCatalog">Query Columns</param>
		private static void CreateQueryNameColumns(ref DataTable pdtQueryNameCatalog)
		{
			pdtQueryNameCatalog = new System.Data.DataTable("InfoSetsList");
			pdtQueryNameCatalog.Columns.Add(QuerySearchResults.UserGroupName.ToString(), typeof(string));
			pdtQueryNameCatalog.Columns.Add(QuerySearchResults.TableName.ToString(), typeof(string));
			pdtQueryNameCatalog.Columns.Add(QuerySearchResults.TableDesc.ToString(), typeof(string));
		}

		/// <summary>
		/// add the row for the query names in the data table
		/// </summary>
		/// <param name="pobjQUERYCATALOGTable">results</param>
		/// <param name="pdtQueryNameCatalog">Query names</param>
		/// <param name="pstrUserGroup">the user group right ahs for the query</param>
		private static void FillQueryCatalogNameData(ProxyInfosetsQueries.QUERYCATALOGTable pobjQUERYCATALOGTable, 
															ref DataTable pdtQueryNameCatalog, string pstrUserGroup)
		{
			for (int count = 0; count < pobjQUERYCATALOGTable.RowCount; count++)
			{
				DataRow drRow = pdtQueryNameCatalog.NewRow();
				drRow[QuerySearchResults.UserGroupName.ToString()] = pobjQUERYCATALOGTable.Rows[count].NUM.Trim();
				drRow[QuerySearchResults.TableName.ToString()] = pobjQUERYCATALOGTable.Rows[count].QUERY.Trim(); 
				drRow[QuerySearchResults.TableDesc.ToString()] = pobjQUERYCATALOGTable.Rows[count].QTEXT.Trim();
				pdtQueryNameCatalog.Rows.Add(drRow);
			}
		}

		/// <summary>
		/// method to fill user group search results
		/// </summary>
		/// <param name="pobjUserGroupCatalog">SAP search result</param>
		/// <param name="pdtUserGroupCatalog">data table</param>
		private static void FillUserGroupData(ProxyInfosetsQueries.USERGROUPCATALOGTable pobjUserGroupCatalog,
			ref DataTable pdtUserGroupCatalog)
		{
			for (int count = 0; count < pobjUserGroupCatalog.RowCount; count++)
			{
				DataRow drRow = pdtUserGroupCatalog.NewRow();
				drRow[UserGroupSearchResults.UserGroupName.ToString()] = pobjUserGroupCatalog.Rows[count].NUM.Trim();
				drRow[UserGroupSearchResults.UserGroupText.ToString()] = pobjUserGroupCatalog.Rows[count].UTEXT.Trim();
				pdtUserGroupCatalog.Rows.Add(drRow);
			}
		}

		/// <summary>
		/// Create the user ghroup columns for search results
		/// </summary>
		/// <param name="pdtUserGroupCatalog"></param>
		private static void CreateUserGroupsColumns(ref DataTable pdtUserGroupCatalog)
		{
			pdtUserGroupCatalog = new DataTable("UserGroup");
			pdtUserGroupCatalog.Columns.Add(UserGroupSearchResults.UserGroupName.ToString(), typeof(string));
			pdtUserGroupCatalog.Columns.Add(UserGroupSearchResults.UserGroupText.ToString(), typeof(string));
		}
		
		/// <summary>
		/// Gets the min and max value from a between condition string
		/// </summary>
		/// <param name="pstrBetweenConditionString">string to process</param>
		/// <returns>posn(0) = min, posn(1) = max</returns>
		private static string[] GetRangeValues(string pstrBetweenConditionString)
		{
			string[] arrRangeValues = new string[2];
			// Expects "min' AND 'max" with the outer quotes already removed. Without the separator
			// both values are empty.
			int intSep = pstrBetweenConditionString.IndexOf("\' AND \'");
			string strMinValue = string.Empty;
			string strMaxValue = string.Empty;

			if (intSep != -1)
			{
				strMinValue = pstrBetweenConditionString.Substring(0, intSep);
				strMaxValue = pstrBetweenConditionString.Substring(intSep + "\' AND \'".Length);
			}
			arrRangeValues[0] = strMinValue;
			arrRangeValues[1] = strMaxValue;

			return arrRangeValues;
		}

		/// <summary>
		/// Maps the criteria operator to the SAP range option and sign
		/// </summary>
		/// <param name="enumRangeOption">Range option</param>
		/// <param name="enumSign">Include or exclude sign</param>
		/// <param name="pstrNotOperator">Whether the condition is negated</param>
		/// <param name="pstrOperator">Criteria operator</param>
		private static void GetRangeOptionForOperator(out Operator enumRangeOption, out ValueSign enumSign, string pstrNotOperator, string pstrOperator)
		{
			//Initial
			if (Convert.ToBoolean(pstrNotOperator))
			{
				enumSign = ValueSign.E;
			}
			else
			{
				enumSign = ValueSign.I;
			}

			// "<>" is written as an exclusion of EQ. With the NOT flag also set, the sign stays
			// exclusion. LIKE maps to the pattern option CP. Unknown operators fall back to EQ.
			switch (pstrOperator.ToUpper())
			{
				case "=":
					enumRangeOption = Operator.EQ;
					break;
				case "<":
					enumRangeOption = Operator.LT;
					break;
				case ">":
					enumRangeOption = Operator.GT;
					break;
				case "<=":
					enumRangeOption = Operator.LE;
					break;
				case ">=":
					enumRangeOption = Operator.GE;
					break;
				case "<>":
					enumSign = ValueSign.E;
					enumRangeOption = Operator.EQ;
					break;
				case "BETWEEN":
					enumRangeOption = Operator.BT;
					break;
				case "LIKE":
					enumRangeOption = Operator.CP;
					break;
				case "IN":
					enumRangeOption = Operator.IN;
					break;
				default:
					enumRangeOption = Operator.EQ;
					break;
			}
		}
	}
}
