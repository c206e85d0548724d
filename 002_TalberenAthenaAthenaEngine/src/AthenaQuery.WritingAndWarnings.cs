namespace Talberen.Athena.AthenaEngine
{
	using System;
	using System.Web;
	using System.Net.Mail;
	using System.Linq;
	using System.Data;
	using System.Data.SqlClient;
	using System.Text;
	using System.Xml.XPath;
	using System.Xml.Linq;
	using Talberen.Athena.AthenaEngine.ShuttleQuery;
	using Talberen.Athena.AthenaEngine.Component;
	using Talberen.Athena.AthenaEngine.QueryFieldList;
	using Talberen.Athena.AthenaEngine.Extractor;
	using Talberen.Athena.AthenaEngine.QueryResultWriter;
	using Talberen.Athena.AthenaEngine.Resource;
	using Talberen.Athena.AthenaEngine.AppOptions;
	using Talberen.Common.SapConnectorApi;
	using Talberen.Common.SapConnectorApi.AutoLogon;
	using log4net;

	#region --------Custom Events---------

	public partial class AthenaQuery
	{
		private bool WriteData(QueryResultDetail pobjQueryResultDetail, ResultWriter pobjResultWriter, bool pIsLastChunk)
		{
			// The thread culture is set to the application's default language before writing, so
			// numbers and dates are written in that locale rather than the machine's.
			string strCulture = AppDefaultsOptions.GetLocale(ApplicationOptions.Instance.ApplicationDefault.DefaultLaunguage);
			System.Threading.Thread.CurrentThread.CurrentCulture = new System.Globalization.CultureInfo(strCulture);
			System.Threading.Thread.CurrentThread.CurrentUICulture = new System.Globalization.CultureInfo(strCulture);

			if (pobjResultWriter is ExcelWriter)
			{
				((ExcelWriter)pobjResultWriter).ToWriteHeaders = MobjAdvanceRunInfo.WriteHeader;
			}

			pobjResultWriter.WriteReport(pobjQueryResultDetail, MdtMapperData, MobjAdvanceRunInfo);
			return true;
		}

		private string WriteDataInMemory(QueryResultDetail pobjQueryResultDetail, ResultWriter pobjResultWriter, bool pIsLastChunk)
		{
			string strCulture = AppDefaultsOptions.GetLocale(ApplicationOptions.Instance.ApplicationDefault.DefaultLaunguage);
			System.Threading.Thread.CurrentThread.CurrentCulture = new System.Globalization.CultureInfo(strCulture);
			System.Threading.Thread.CurrentThread.CurrentUICulture = new System.Globalization.CultureInfo(strCulture);

			// Only an XmlWriter can produce in-memory output. Any other writer yields an empty
			// string.
			if (pobjResultWriter is XmlWriter)
			{
				return ((XmlWriter)pobjResultWriter).WriteReportInMemory(pobjQueryResultDetail, MdtMapperData, MobjAdvanceRunInfo);
			}
			return string.Empty;
		}

		private bool CheckProductionServerWarning(ref SapConnector pobjConnector)
		{
			string strProdSvrList = ApplicationOptions.Instance.ProductionServer.ProdServerList.Trim();
			bool blnEnableProdServerWarning = ApplicationOptions.Instance.ProductionServer.EnableProdServerWarning;

			// Warnings are enabled but no production systems are listed, so the user is asked
			// whether to continue. Declining closes the connection and stops the run.
			if (blnEnableProdServerWarning && strProdSvrList.Length == 0)
			{
				ProductionServerTasksEventArgs objLastTask = new ProductionServerTasksEventArgs();
				objLastTask.ProdSvrDialogOptions = ProdSvrWarningDialogOptions.ProdSvr_NotDefined;
				if (OnCheckProductionServer != null)
				{
					OnCheckProductionServer(this, objLastTask);
				}

				if (!(objLastTask.DialogBoxResult))
				{
					pobjConnector.CloseConnection(true);
					return false;
				}
				return true;
			}

			if (blnEnableProdServerWarning)
			{
				if (ApplicationOptions.Instance.ProductionServer.ProdServerList.Length > 0)
				{
					string[] prdsrvrList;

					// The list is split on ';' without trimming each entry or dropping empty ones,
					// so "A; B" yields " B", which never matches a system name.
					if (ApplicationOptions.Instance.ProductionServer.ProdServerList.IndexOf(';') >= 0)
					{
						prdsrvrList = strProdSvrList.Split(new char[] { ';' });
					}
					else
					{
						prdsrvrList = new string[1];
						prdsrvrList[0] = strProdSvrList;
					}


					bool blnSvrListMatched = false;

					for (int counter = 0; counter < prdsrvrList.Length; counter++)
					{
						// The comparison ignores case, so "prd" in the list matches a system named
						// "PRD".
						if (prdsrvrList[counter].ToLower() == pobjConnector.SystemName.ToLower())
						{
							blnSvrListMatched = true;
							break;
						}
					}

					if (blnSvrListMatched)
					{
						ProductionServerTasksEventArgs objLastTask = new ProductionServerTasksEventArgs();
						objLastTask.ProdSvrDialogOptions = ProdSvrWarningDialogOptions.ProdSvr_Warning;
						if (OnCheckProductionServer != null)
						{
							OnCheckProductionServer(this, objLastTask);
						}

						// Declining the warning closes the connection before returning false, so
						// the caller must not reuse the connector.
						if (!(objLastTask.DialogBoxResult))
						{
							pobjConnector.CloseConnection(true);
							return false;
						}
					}
				}
				return true;
			}

			return true;
		}

		/// <summary>
		/// Creates the message body that contains job scheduling information.
		/// </summary>
		private string CreateBody(string pstrRowCount, string pstrTimeToExecute, string pstrSystemName, string pstrMailError)
		{
			StringBuilder strBuild = new StringBuilder();
			// The run start time is shown as month name, day, year and 12-hour time with AM/PM,
			// following the current thread culture.
			string strScheduledTime = this.mdtmRunStartTime.ToString("MMMM, d, yyyy hh:mm tt");
			strBuild.Append("<html>");
			strBuild.Append("<head>");
			strBuild.Append("</head>");
			strBuild.Append("<body>");

			strBuild.Append("<div>");
			strBuild.Append("<font face=\"Calibri, sans-serif\" size=\"2\">");
			strBuild.Append(AthenaEngineResource.AQ_IDM_DearUser);
			strBuild.Append("<br><br>");
			strBuild.Append(AthenaEngineResource.AQ_IDM_DetailsOfScheduledRun);
			strBuild.Append("<br><br><b>");
			strBuild.Append(AthenaEngineResource.AQ_IDM_QueryshuttleFile + " </b>");
			strBuild.Append("<br/>");
			strBuild.Append(QryFileName);

			if (MenumAppEdition == AppEdition.querySHUTTLEServerRunner)
			{
				// In the server runner edition, ResultFileName holds a SQL Server connection
				// string, and the result is shown as server.database.destination.
				SqlConnectionStringBuilder objConnectionString = new SqlConnectionStringBuilder(MobjResultWriter.ResultFileName);

				string resultPath;
				resultPath = objConnectionString.DataSource + "." + objConnectionString.InitialCatalog + "." + MobjResultWriter.ResultDestination;
				strBuild.Append("<br><br><b>");
				strBuild.Append(AthenaEngineResource.AQ_IDM_ResultFile + " </b>");
				strBuild.Append("<br/>");
				strBuild.Append(resultPath);
			}
			else
			{
				strBuild.Append("<br><br><b>");
				strBuild.Append(AthenaEngineResource.AQ_IDM_ResultFile + " </b>");
				strBuild.Append("<br/>");
				strBuild.Append(MobjResultWriter.ResultFileName);
			}

			strBuild.Append("<br><br><b>");
			strBuild.Append(AthenaEngineResource.AQ_IDM_Scheduledfor + " </b>");
			strBuild.Append("<br/>");
			strBuild.Append(strScheduledTime);

			strBuild.Append("<br><br><b>");
			strBuild.Append(AthenaEngineResource.AQ_IDM_SAPSystem + " </b>");
			strBuild.Append("<br/>");
			strBuild.Append(pstrSystemName);

			strBuild.Append("<br><br><b>");
			strBuild.Append(AthenaEngineResource.AQ_IDM_NoofRecords + " </b>");
			strBuild.Append("<br/>");
			strBuild.Append(pstrRowCount);

			strBuild.Append("<br><br><b>");
			strBuild.Append(AthenaEngineResource.AQ_IDM_ExecutionTime + " </b>");
			strBuild.Append("<br/>");
			strBuild.Append(pstrTimeToExecute);

			strBuild.Append("<br><br><i>");
			strBuild.Append("- " + AthenaEngineResource.AQ_IDM_RunNotification + "</i>");
			strBuild.Append("</font>");
			strBuild.Append("</div>");

			// The attachment error section is added only when there is an error text; null and
			// empty both omit it.
			if (!string.IsNullOrEmpty(pstrMailError))
			{
				strBuild.Append("<div>");
				strBuild.Append("<font face=\"Calibri, sans-serif\" size=\"2\">");
				strBuild.Append("<br><br><b>");
				strBuild.Append(AthenaEngineResource.AQ_IDM_AttechmentError);
				strBuild.Append(pstrMailError);
				strBuild.Append("</b>");
				strBuild.Append("</font>");
				strBuild.Append("</div>");
			}

			strBuild.Append("</body>");
			strBuild.Append("</html>");

			return strBuild.ToString();
		}

		/// <summary>
		/// Appends data table to result
		/// </summary>
		private static void AppendDataTable(ref DataTable pdtblQueryResult, DataTable pdtblTempQueryResult)
		{
			// The first chunk is adopted as the result table itself, not copied. Later chunks are
			// copied row by row with ImportRow, so they must share the first chunk's columns.
			if (pdtblQueryResult == null)
			{
				pdtblQueryResult = pdtblTempQueryResult;
			}
			else
			{
				foreach (DataRow drowItem in pdtblTempQueryResult.Rows)
				{
					pdtblQueryResult.ImportRow(drowItem);
				}
			}
		}

		/// <summary>
		/// This method checks that records exceed maximum no. of records (rows) limit. If exxceeded then checks action to be Fail or truncate records
		/// </summary>
		/// <param name="pintTotalRecordCount">No. rows to write</param>
		/// <param name="poutRowsToFetch">Returns no. of rows to write in sheet. This may truncated by this method</param>
		/// <returns>Returns whether No rows exceeded, exceeded and truncated or execeeded and operation Fail</returns>
		private ExcelRowCountExceedOptions ExcelRowCountExceed(int pintTotalRecordCount, out int poutRowsToFetch)
		{
			((ExcelWriter)MobjResultWriter).NoOfRecAfterTruncation = -1; // no rows truncated by default
			poutRowsToFetch = pintTotalRecordCount;

			#region EXCEL ROW COUNT CODE - START

			int intYourRecordCount = pintTotalRecordCount;

			// Initilize with default count in case of App edition is querySHUTTLEServer
			int intMaxRowCount = 0;

			// The limit comes from the result file's extension. For any other extension outside
			// the querySHUTTLEServer edition it stays 0, so the check below treats any positive
			// record count as exceeding it.
			if (System.IO.Path.GetExtension(MobjResultWriter.ResultFileName).ToUpper() == ".XLSX" || System.IO.Path.GetExtension(MobjResultWriter.ResultFileName).ToUpper() == ".XLSM")
			{
				intMaxRowCount = ExcelWriter.Xl2007RowCount;
			}
			else if (System.IO.Path.GetExtension(MobjResultWriter.ResultFileName).ToUpper() == ".XLS")
			{
				intMaxRowCount = ExcelWriter.Xl2003RowCount;
			}
			else if (this._menumAppEdition.Equals(AppEdition.querySHUTTLEServer))
			{
				intMaxRowCount = ExcelWriter.Xl2007RowCount;
			}

			// Set start row index to 0
			int startAppendingDataInRow = 0;

			// Get the value of start row index.
			startAppendingDataInRow = ((ExcelWriter)MobjResultWriter).StartRow;

			// If user enter to not overwrite existing data
			if (MobjAdvanceRunInfo.IsAppendData)
			{
				//To  relax GWS server runner
				if ((MenumAppEdition == AppEdition.querySHUTTLEServer && MobjResultWriter.DataSourceStream != null) || MenumAppEdition != AppEdition.querySHUTTLEServer)
				{
					// Check if destination range exist
					MobjResultWriter.ValidateResultWriter();

					//// To make sure workbook and worksheet is open
					((ExcelWriter)MobjResultWriter).OpenWorkSheet();

					// Get the column names to write.
					string[] strColumnsName = ExcelWriter.GetMappedColumnsArray(MdtMapperData);

					// Get the index of the row to write records on sheet.
					int intIndexOfRowToDump = ((ExcelWriter)MobjResultWriter).GetIndexOfRowToStartDumpingData(strColumnsName, ((ExcelWriter)MobjResultWriter).StartRow);

					// if no row is found or no data is found before reaching the maximum  rows
					if (intIndexOfRowToDump == 0)
					{
						StartShowRunningIcon(this, ShowRunningIconOptions.Hide);
						ExcelNoOfRowsEventArgs eventArgs = new ExcelNoOfRowsEventArgs();
						eventArgs.NoOfRowsWarningOptions = ExcelNoOfRowsWarningOptions.ExcelWriteFail;
						if (OnExcelNoOfRowsWarning != null)
						{
							OnExcelNoOfRowsWarning(this, eventArgs);
						}
						return ExcelRowCountExceedOptions.ExceededFail;
					}

					// Get start row number. Maximum count row should be considered where data is found.
					startAppendingDataInRow = intIndexOfRowToDump - 5;
				}
			}


			// With a hypothetical limit of 100, a start row of 10 and 95 records, 10 + 95 - 1 =
			// 104 exceeds 100, so the user is asked whether to truncate or fail.
			if (((startAppendingDataInRow + intYourRecordCount - 1) > intMaxRowCount))
			{
				StartShowRunningIcon(this, ShowRunningIconOptions.Hide);

				ExcelNoOfRowsEventArgs eventArgs = new ExcelNoOfRowsEventArgs();
				if (OnExcelNoOfRowsWarning != null)
				{
					OnExcelNoOfRowsWarning(this, eventArgs);
				}
				// Any answer other than TruncateData, including an event left unhandled, is
				// treated as a failure.
				if ((int)eventArgs.NoOfRowsWarningOptions == (int)ExcelNoOfRowsWarningOptions.TruncateData)
				{
					// With the same numbers, the excess is 10 + 95 - 100 - 1 = 4, so 91 rows are
					// fetched and the last one lands exactly on row 100.
					int excessRows = startAppendingDataInRow + intYourRecordCount - intMaxRowCount - 1;
					poutRowsToFetch = (intYourRecordCount - excessRows);
					// The icon is shown again only on this path, because the run continues with
					// truncated data; the fail paths leave it hidden.
					StartShowRunningIcon(this, ShowRunningIconOptions.Show);
					return ExcelRowCountExceedOptions.ExceededTruncated;
				}
				else
				{
					return ExcelRowCountExceedOptions.ExceededFail;
				}
			}
			else
			{
				return ExcelRowCountExceedOptions.NotExceeded;
			}
		}

		#endregion

		#endregion ----------Custom Events-----------------

		/// <summary>
		/// This method gets SAP connector by reading parameters from ALF file. Used for server runner
		/// </summary>
		/// <param name="pobjTempConnector"></param>
		private void GetConnectorObjFromAlf(ref SapConnector pobjTempConnector)
		{
			ALFManager connMgr = new ALFManager();

			// A value ending in .ALF, in any case and ignoring surrounding spaces, is read as a
			// logon file path. Anything else is parsed as logon file content.
			if (MobjAdvanceRunInfo.AlfFilePath.Trim().ToUpper().EndsWith(".ALF"))
			{
				connMgr.GetLogonFieldsFromALF(MobjAdvanceRunInfo.AlfFilePath);//Alf file path got from da strings////
			}
			else
			{
				connMgr.GetLogonFieldsFromALFString(MobjAdvanceRunInfo.AlfFilePath);//Alf file path got from da strings////
			}

			pobjTempConnector = connMgr.SapConnector;
			try
			{
				pobjTempConnector.IsEnableConnStateEvent = true;
				// open the connection
				if (_menumAppEdition == AppEdition.querySHUTTLERunAddIn2003 || _menumAppEdition == AppEdition.querySHUTTLERunAddIn2007)
				{
					pobjTempConnector.enuCallingProduct = CallingProduct.QueryShuttleClient;
				}

				// A missing SSO library setting is passed on as an empty string, never null.
				pobjTempConnector.SncLibFileName = string.IsNullOrEmpty(ApplicationOptions.Instance.SAPDefault.SSO64BitFile) ? string.Empty : ApplicationOptions.Instance.SAPDefault.SSO64BitFile;
				pobjTempConnector.OpenConnection();

				// fill the connector properties
				if (MobjResultWriter is SqlServerWriter && _menumAppEdition == AppEdition.querySHUTTLEServerRunner)
				{
					pobjTempConnector.FillQueryShuttleProperties(this.MobjSrvrRunnerData.ExpectedClientVersion);
				}
				else
				{
					pobjTempConnector.FillQueryShuttleProperties(VersionProvider.GetExpectedClientVersionFromMSI(this.MobjLicenseInformation.ApplicationName));
				}
			}
			catch (Exception ex)
			{
				//log4Net 
				log.Error("Error in filling Query properties from ALF connector : ", ex);
				// On any failure the caller's connector is set to null and only the message is
				// kept in the rethrown exception; the full exception goes to the log.
				pobjTempConnector = null;
				throw new AthenaQueryException(ex.Message);
			}
		}

		/// <summary>
		/// Returns Column index for indicated column name
		/// </summary>
		/// <param name="pdtblMapperData">Mapper Data</param>
		/// <param name="pstrResultColumnName">Column name</param>
		private static int GetMapperDataColumnIndex(DataTable pdtblMapperData, string pstrResultColumnName)
		{
			// Matching on Expression is exact and case-sensitive. The first matching row wins, and
			// -1 is returned when none matches.
			foreach (DataRow dr in pdtblMapperData.Rows)
			{
				if (dr[MapperDataFields.Expression.ToString()].ToString().Equals(pstrResultColumnName))
				{
					return pdtblMapperData.Rows.IndexOf(dr);
				}
			}

			return -1;
		}

		/// <summary>
		/// Performs Data formatting work for preview. It includes converting numeric fields to system format, Datetime fields to system format and FM date to system format.
		/// </summary>
		/// <param name="pdtbQueryResult">DataSource to format</param>
		/// <param name="pdtblMapperData">Mapper Data</param>
		/// <param name="pblnIsFMPresent">True if queryshuttle is having at least 1 FM else false</param>
		private void FormatPreviewData(ref DataTable pdtbQueryResult, DataTable pdtblMapperData, bool pblnIsFMPresent)
		{
			bool blnIsFormattingRequired = false;

			// Locale-specific number and time cleanup applies only to InfoSet queries and to table
			// queries without a function module. Function module results are left as they come.
			if (((this.MobjHeader.QueryType == QueryDatasourceType.InfoSetQuery) ||
					(this.MobjHeader.QueryType == QueryDatasourceType.TableOrViewTable && !pblnIsFMPresent))) //non-fm table query 
			{
				blnIsFormattingRequired = true;
			}

			// iterate thru each column; formatting depends upon column
			for (int intColumnCount = 0; intColumnCount < pdtbQueryResult.Columns.Count; intColumnCount++)
			{
				// this will have no result in case of fm.
				string strColumnName = pdtbQueryResult.Columns[intColumnCount].ColumnName;

				// So retrieve raw result (used to calculate formatted result) from column name in mapper data. 
				// above needed for we are not maintaing which column is fm column and its output.
				// i.e. fm with multiple output column will affect heavily.
				string strSapType = string.Empty;

				int intIndex = 0;

				//RFC SAP types will be available for only infoset and table query's in manual query shuuttle. FM results goes with string type
				//so Mapper Data contains manually defined data types for only infoset and table queries of manual querry type
				//In case of server runner and excel runner RFC Sap Types will be passed in the query shuttle data
				if (MobjRunInfo != null && this.MobjHeader.QueryType == QueryDatasourceType.InfoSetQuery)
				{
					intIndex = GetMapperDataColumnIndex(pdtblMapperData, strColumnName);
				}
				else
				{
					intIndex = intColumnCount;
				}

				strSapType = pdtblMapperData.Rows[intIndex][MapperDataFields.FieldSapType.ToString()].ToString();
				ResultDataFormat objResultDataFormat = DataFormatting.GetResultDataFormat_SapType(strSapType);

				if (objResultDataFormat == ResultDataFormat.Number)
				{
					bool isFloat = false;
					bool isCurrency = false;

					// For FLTP values a decimal comma becomes a dot, so " 2,8147" is read as
					// 2.8147.
					isFloat = strSapType.Equals("FLTP") ? blnIsFormattingRequired : false;
					isCurrency = strSapType.Equals("INT2") || strSapType.Equals("PREC") || strSapType.Equals("ACCP") || strSapType.Equals("INT4") ? blnIsFormattingRequired : false;

					string strDataValue = string.Empty;
					foreach (DataRow dr in pdtbQueryResult.Rows)
					{
						strDataValue = dr[intColumnCount].ToString();

						if (isFloat)//When fltp type field data is composed to " 2,8147" its convertion is failing.So replacing 
						{
							strDataValue = strDataValue.Replace(",", ".");//only for infoset querys
						}

						// For INT2, PREC, ACCP and INT4 values, dots, commas and spaces are all
						// removed, so "1.234,5" becomes "12345".
						if (isCurrency) //When the number contains elements like "345.4452232,2456e", double conversion fails.
						{
							strDataValue = strDataValue.Replace(".", string.Empty);//only for infoset querys
							strDataValue = strDataValue.Replace(",", string.Empty);
							strDataValue = strDataValue.Replace(" ", string.Empty);
						}

						dr[intColumnCount] = DataFormatting.ConvertRawToFormatted(strDataValue, true);
					}
				}
				else if (objResultDataFormat == ResultDataFormat.Date)
				{
					// Dates are always converted to the configured SAP date format, whether or not
					// the other formatting applies.
					foreach (DataRow dr in pdtbQueryResult.Rows)
					{
						dr[intColumnCount] = DataFormatting.ConvertRAWToFormattedDate(dr[intColumnCount].ToString(), ApplicationOptions.Instance.SAPDefault.DateFormat);
					}
				}
				else if (blnIsFormattingRequired && objResultDataFormat == ResultDataFormat.Time)
				{
					foreach (DataRow dr in pdtbQueryResult.Rows)
					{
						dr[intColumnCount] = DataFormatting.ConvertRawTimeToFormattedTime(dr[intColumnCount].ToString());
					}
				}
			}
		}

		/// <summary>
		/// Performs Pre Save operations. Just before saving to qsx file, syncing of mapper data with field list and other objects.
		/// </summary>
		private void PerformPreSaveOperations()
		{
			//before collecting mapper data sync field list changes.
			if (this.MobjFieldList != null)
			{
				// The field list is synced into the mapper data first, so the tables saved below
				// reflect the latest field edits.
				this.MobjFieldList.SyncMapperDataToFieldList(this.MdtMapperData, true);
			}

			//Do not serialize for Query shuttle services

			if (MenumAppEdition != AppEdition.querySHUTTLERunAddIn2007 && MenumAppEdition != AppEdition.querySHUTTLERunAddIn2003 && MenumAppEdition != AppEdition.querySHUTTLEServerRunner)
			{
				// Each table is removed by name before it is added again, because a DataSet cannot
				// hold two tables with the same name.
				if (this.mdsShuttleQuery.Tables.IndexOf(ShuttleQueryTableName.VisualData.ToString()) > -1)
				{
					this.mdsShuttleQuery.Tables.Remove(ShuttleQueryTableName.VisualData.ToString());
				}
				this.mdsShuttleQuery.Tables.Add(this.mdtVisualData);
			}

			if (this.mdsShuttleQuery.Tables.IndexOf(ShuttleQueryTableName.Header.ToString()) > -1)
			{
				this.mdsShuttleQuery.Tables.Remove(ShuttleQueryTableName.Header.ToString());
			}
			mdsShuttleQuery.Tables.Add(this.mdtHeader);

			if (this.mdsShuttleQuery.Tables.IndexOf(ShuttleQueryTableName.RunInfo.ToString()) > -1)
			{
				this.mdsShuttleQuery.Tables.Remove(ShuttleQueryTableName.RunInfo.ToString());
			}

			// The SQL text is cleared from the run info table before that table is added for
			// saving.
			if (MobjRunInfo is RunInfoQuery)
			{
				this.mdtRunInfo.Rows[0][RunInfoFields.SqlQueryText.ToString()] = string.Empty;
			}

			this.mdsShuttleQuery.Tables.Add(MobjRunInfo.GetRunInfoTable());

			if (this.mdsShuttleQuery.Tables.IndexOf(ShuttleQueryTableName.AdvanceRunInfo.ToString()) > -1)
			{
				this.mdsShuttleQuery.Tables.Remove(ShuttleQueryTableName.AdvanceRunInfo.ToString());
			}
			mdsShuttleQuery.Tables.Add(this.mdtAdvanceRunInfo);

			if (this.mdsShuttleQuery.Tables.IndexOf(ShuttleQueryTableName.MapperData.ToString()) > -1)
			{
				this.mdsShuttleQuery.Tables.Remove(ShuttleQueryTableName.MapperData.ToString());
			}

			if (this.mdsShuttleQuery.Tables.IndexOf(ShuttleQueryTableName.ResultWriterData.ToString()) > -1)
			{
				this.mdsShuttleQuery.Tables.Remove(ShuttleQueryTableName.ResultWriterData.ToString());
			}
			// Writer data is saved only when a result writer exists. Its old table is removed
			// either way.
			if (this.MobjResultWriter != null)
			{
				this.mdsShuttleQuery.Tables.Add(this.MobjResultWriter.GetWriterData());
			}

			if (this.mdsShuttleQuery.Tables.IndexOf(ShuttleQueryTableName.DeletedJoinsInfo.ToString()) > -1)
			{
				this.mdsShuttleQuery.Tables.Remove(ShuttleQueryTableName.DeletedJoinsInfo.ToString());
			}
			this.mdsShuttleQuery.Tables.Add(this.MdtDeletedJoinsInfo);

			if (this.mdsShuttleQuery.Tables.IndexOf(ShuttleQueryTableName.QueryFieldDetails.ToString()) > -1)
			{
				this.mdsShuttleQuery.Tables.Remove(ShuttleQueryTableName.QueryFieldDetails.ToString());
			}
			this.mdsShuttleQuery.Tables.Add(this._mobjQueryFieldList.GetFieldListDatatable(this.MobjHeader.QueryType));

			if (this.mdsShuttleQuery.Tables.IndexOf(ShuttleQueryTableName.JoinInfo.ToString()) > -1)
			{
				this.mdsShuttleQuery.Tables.Remove(ShuttleQueryTableName.JoinInfo.ToString());
			}
			// Join info is written only when a join list exists. Otherwise the query is saved
			// without a JoinInfo table.
			if (this._mobjVisualInfo.ListOfJoin != null)
			{
				this.mdsShuttleQuery.Tables.Add(this._mobjVisualInfo.GetJoinInfoDatatable());
			}

			// Non-output data belongs to InfoSet queries only. For other query types any existing
			// table is kept as it is.
			if (this.MobjHeader.QueryType == QueryDatasourceType.InfoSetQuery)
			{

				if (this.mdsShuttleQuery.Tables.IndexOf(ShuttleQueryTableName.QueryNonOutputData.ToString()) > -1)
				{
					this.mdsShuttleQuery.Tables.Remove(ShuttleQueryTableName.QueryNonOutputData.ToString());
				}
				this.mdsShuttleQuery.Tables.Add(this._mdtQueryNonOutputData);
			}
		}
	}
}
