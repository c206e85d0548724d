namespace Talberen.Athena.AthenaEngine
{
    // Column and table names of the engine's DataTables (query file, options, writers, searches).
    public enum AccessWriterRunDataColumns { ResultFilePath, ResultSource, LogColumn }
    public enum AdminOptionsTableFields { NoOfTablesInQB, AdminPassword, MaxNoOfRecords, EnableCreateJoin, EnableCreateJoinsWithAnyField, PaddingManagedByUser, EnableOuterJoins, NoLimitOnRecordsToDownload, EnableJoinsForCVPTables, QueryExecutionTimeOut, AdaptiveQueryThrottling, EnableQueryOnInfoset }
    /// <summary>
    /// AdaptiveQueryThrottling is 3 here but 10 in AdminOptionsTableFields, so the two enums must
    /// not be cast into each other.
    /// </summary>
    public enum AdvanceRunInfoFields { WriteHeader, WriteExpression, WriteTraceOfRun, AdaptiveQueryThrottling, QueryLinked, LinkedQryPath, DataCarryOptions, WFMBackgroundRun, AlfFilePath, AppendDataInResultSouce, ClearResultSource, CloseAfterRun, IsResultSourceEmpty, SaveAndClose, ChunkValue, TimeOut }
    public enum AppDefaultsOptionsTableFields { UseFM, DefaultPathResultSource, DefaultPathQXRFile, DefaultPathLogFile, DefaultPathALF, SheetName, EnableAddin, PreviewRecords, StartRow, UseSAPFormatToDownloadData, DefaultNumberOfRecordsToDownload, Locale, LogColumnSpecified, LogColumnXL, DefaultPathDDFile, LastRunAsAppType, FileOpenMaxAttempt, SizeX, SizeY, LocationX, LocationY, IsMaximized }
    public enum AppOptionsTables { AppDefaultsTable, SAPDefaultsTable, AutoUpdateTable, ProductionServerTable, SqlServerTable, MailOptionsTable, ErrorManagementTable }
    public enum AuthorizationTableColumns { FieldName, ObjectName, TableName }
    public enum AutoUpdateOptionsTableFields { CheckForUpdatesTimePeriod, LastUpdateDate }
    public enum DeletedJoinsInfo { PrimaryTable, PrimaryField, ForeignTable, ForeignField }
    public enum ErrorManagementFields { IsTraceEnable }
    public enum ExcelWriterRunDataColumns { ResultFilePath, ResultSource, StartRow, LogCell }
    public enum FieldSearchResultDT { Selection, FieldName, FieldDesc, TableName, TableType, TableDesc }
    public enum FieldValues { Selection, FieldValue }
    public enum HeaderFields { QuerySAPType, QueryType, SAPSystemID, SAPClient, QueryCreator, DateTimeOfCreation, Password, ReasonToCreate, Title, Comments }
    public enum InfoSetQueryFieldMetaData { FieldOutput, FieldDesc, FieldName, FieldSize, FieldType, FieldGroup, FieldGroupNumber, FieldSapType, FieldSelection, IsSelectionOnly, Kind, Obligatory }
    public enum InfoSetSearchResults { TableName, TableDesc }
    public enum InfosetCriteriaFields { Output, Name, Criteria, Selection, IsExistingSelection, SPName, Kind, NotOperator, Operator, Size, Type, SapType, AndOr }
    public enum LDBCriteriaFields { ParameterName, FieldType, Sign, Operator, Low, High }
    public enum LDBInfo { LDBName, LDBDescription }
    public enum LDBNodeSearchResultDT { Selection, LDBName, LDBNodeName, LDBNodeDesc }
    /// <summary>
    /// Selection is last here (2) but first (0) in TableSearchResultDT, FieldSearchResultDT and
    /// LDBNodeSearchResultDT, so positions differ between the search-result enums.
    /// </summary>
    public enum LDBSearchResultDT { LDBName, LDBDesc, Selection }
    public enum LDBSelection { ParameterName, ParameterText, TechnicalType, FieldUserType, Length, ParameterType, FieldType, Low, High, Required, MultiValue, ReferenceTable, ReferenceField, LDBName, IsOutputAllowed }
    public enum LDBStructure { ReferenceTable, TableDesc, LDBNode, LDBName, NodeParent, CurrentLevel, TableType }
    public enum MailOptionsFields { Host, Port, Username, Password, UseTalberenEmail, AttachmentSizeLimit, UseDomainAuthentication, FromEmailAddress }
    /// <summary>
    /// FieldName is 7 here but 0 in MetaDataElementFields; match these two enums by name, not by
    /// number.
    /// </summary>
    public enum MapperDataFields { ExcelExpression, RowKey, EvaluatedColumn, Sorting, SortType, ClearEvaluatedColumn, EvaluatedColumnDescription, FieldName, Expression, ExpressionAlias, FieldDesc, FieldType, FieldSize, MappedColumn, FieldSapType }
    public enum MetaDataElementFields { FieldName, TableName, FieldDesc, FieldSapType, FieldType, FieldSize, CheckTable, PrimaryKey, CheckTableField, IsIndexField }
    public enum ProductionServerOptionsTableFields { ProdServerList, EnableProdServerWarning, RemindMeLater, LastReminderDate }
    public enum QueryNonOutputDataFields { FieldName, IsAddedInOutPut }
    public enum QuerySearchResults { TableName, UserGroupName, TableDesc }
    public enum RecordInfoFields { TableName, FieldName, StructureName, StructureDesc, FieldDescription }
    public enum RunInfoFields { DirectExecutionSupported, MismatchFieldInQuery, JoinType, IsSingleTableQuery, LeftTableFields, IsAliasTableQuery, TablesUsed, WebPublishSupported, ResultWriterType, SqlQueryText, ReasonForRun, NoOfRecordsFetched, InfosetQueryName, WorkArea, UserGroup }
    /// <summary>
    /// Holds the same run data as RunLogInfoStruct, but ID is last here (12) and the file is
    /// ResultFileName, not OutputFileName. Status and Message have no member here.
    /// </summary>
    public enum RunLogInfo { QueryFileName, UserName, DateTimeOfRun, SAPSystem, NumberOfRecords, TimeToExecute, TablesUsed, OutputFields, SelectionFields, ResultFileName, ReasonForRun, Client, ID }
    public enum RunTimeDataTableFields { TableName, FieldName, VariableValue }
    public enum RunTimeVarInformation { Padding, VariableName, FieldName, FieldType, FieldSize, VariableValue, DisplayValue }
    public enum SAPDefaultsOptionsTableFields { DefaultSAPLogonLanguage, RememberLastLogon, DateFormat, NumberFormat, UseRegionalSettings, LogonIniFilePath, SSO64BitFile }
    /// <summary>
    /// The member DeletedJoinsInfo shares its name with the enum type above. In this namespace the
    /// bare name means the type, so write ShuttleQueryTableName.DeletedJoinsInfo for the member.
    /// </summary>
    public enum ShuttleQueryTableName { Header, RunInfo, AdvanceRunInfo, VisualData, MapperData, ResultWriterData, DeletedJoinsInfo, QueryFieldDetails, QueryNonOutputData, JoinInfo }
    public enum SqlServerTableFields { SqlServerAdd, IsDefault }
    public enum SqlServerWriterRunDataColumns { ResultFileName, ResultSource, LogColumn }
    public enum TableInfoFields { TableName, TableDesc, TableType }
    public enum TableSearchResultDT { Selection, TableName, TableType, TableDesc }
    public enum TextWriterRunDataColumns { ResultFilePath, FieldDelimeter, Recorddelimeter }
    public enum UnDeletedChunksTableFields { QueryID, UserName, SystemName, Client, AddinRun }
    /// <summary>
    /// Carries an ID that UnattendedLogInfoStruct does not have.
    /// </summary>
    public enum UnattendedLogInfo { ID, Message, TimeOfOccurence }
    public enum UserGroupSearchResults { UserGroupName, UserGroupText }
    public enum VisualDataFields { QueryTableInfo, TableList, SqlLayout }
    public enum SPWriterRunDataColumns { SPSiteURL, SPSiteList }
    public enum XMLWriterRunDataColumns { ResultFilePath }

    public enum SQLConstructStage { LeftTableConstruction, LeftTableNullValues }
    public enum FileConstPathColumns { OrignalPath, ReplacedPath }
    /// <summary>
    /// Both single-member enums here hold only the value 0.
    /// </summary>
    public enum StringLength { IsEmpty }
    public enum Row { Zero }
}
