namespace Talberen.Athena.AthenaEngine
{
    /// <summary>Edition of the host that drives the engine.</summary>
    public enum AppEdition { querySHUTTLE, querySHUTTLEServer, querySHUTTLEServerRunner, querySHUTTLEWebService, querySHUTTLERunAddIn2003, querySHUTTLERunAddIn2007, querySHUTTLERun, querySHUTTLERunner }
    /// <summary>
    /// Members are 0 and 1; the 6200 and 10000 in the names are the values of RfcVersion, not of
    /// these members.
    /// </summary>
    public enum AthenaEngineVersion { qs6200, qs10000 }
    /// <summary>
    /// None is 0, so default(QSDataTypes) and an unset field of this type read as None.
    /// </summary>
    public enum QSDataTypes { None, Bool, Byte, Date, Decimal, Double, Int32, String, Time }
    public enum ResultDataFormat { None, Number, Double, Date, Time }
    /// <summary>
    /// Same order as System.DayOfWeek with Sunday as 0, so a cast between the two keeps the day.
    /// </summary>
    public enum DaysOfWeek { Sunday, Monday, Tuesday, Wednesday, Thursday, Friday, Saturday }
    /// <summary>
    /// January is 0, one less than DateTime.Month: March is 2 here and 3 there.
    /// </summary>
    public enum MonthsOfTheYear { January, February, March, April, May, June, July, August, September, October, November, December }
    public enum DateConstants { StartOfYear, StartOfMonth, StartOfWeek, Today, EndOfYear, EndOfMonth, EndOfWeek }
    public enum TypeOfRun { RunNow }
    public enum RunTaskStatus { info, infoextraction, infowriting, infomail, warning, error, successful, successfulLinkQuery, linkRunStart, abortingQuery }
    public enum RunStatus { None }
    public enum ApplicationLanguage { English, German, French, Spanish, Dutch }
    public enum WarningType { LeftJoinNullValue }
    public enum ShowRunningIconOptions { Show, Hide }
    public enum RunFormType { OldForm, AdvancedForm, NonFM }
    public enum RunType { None, WFMTableChunking, ClientTableChunking, MultiTableNonFMChunking, InfosetQuery, LDBExecution }
    public enum RunAsAppType { DesktopApp, ConnectApp, EnterpriseApp, QUERY }
    public enum ModuleName { RFC_READ_TABLE, YRFC_READ_TABLE, BBP_RFC_READ_TABLE }
    public enum EshuttleEventType { CheckPolicy, GetAuthorizationObjects, GetLinkedQryPath, WriteLog }
    public enum EshuttleFilePathReplace { BeforeRun, AfterRun, Submit }
    public enum DataOverwriteOptions { Yes, No, NewFile }
    public enum SelectionType { UsingCriteria, RunTime }
    public enum RowType { DatabaseRow, MapperRow, RunRow }
    public enum ProdSvrWarningDialogOptions { ProdSvr_NotDefined, ProdSvr_Warning }
    public enum NumberFormatTypes { Decimal_Comma, Comma_Decimal, Space_Comma, None_Decimal }
    public enum ExcelNoOfRowsWarningOptions { ExcelWriteFail, TruncateData }
    public enum ExcelRowCountExceedOptions { NotExceeded, ExceededTruncated, ExceededFail }
    public enum ValueSign { I, E }
    public enum Operators { EqualTo, NotEqualTo, GreaterThan, GreaterThanEqualTo, LessThan, LessThanEqualTo, NotGreaterThan, NotGreaterThanEqualTo, NotLessThan, NotLessThanEqualTo, Between, NotBetween, Like, NotLike, In, NotIn, IsNull, IsNotNull }
    public enum Operator { EQ, GT, GE, LT, LE, BT, NB, CP, NP, IN }
    public enum JoinTypeEngine { Inner, Left }
    public enum MethodTobeCalled { FillDBWithTableCreationParamCountTwo, FillDBWithoutTableCreationParamCountOne, FillDBWithoutTableCreationParamCountFour, FillDBWithTableCreationParamCountFive, CopyQueryResultInDB }
    public enum SearchTable { TableName, TableDesc, Both }
    public enum SearchField { FieldName, FieldDesc, Both }
}

namespace Talberen.Athena.AthenaEngine.QueryFieldList
{
    public enum DataValueType { Constant, UserDefined, FileValue }
    public enum FileValueType { Excel, Text }
    public enum ConditionJoinType { None, Or }
    public enum SortType { None, Ascending, Descending }
    public enum LookupType { List }
    public enum FieldDetailType { UserDefinedRow, InfoSetQuerySelectionRow, LDBSelectionRow }
}

namespace Talberen.Athena.AthenaEngine.ShuttleQuery
{
    /// <summary>
    /// None comes first, so a new or unset JoinType means no join rather than Inner.
    /// </summary>
    public enum JoinType { None, Inner, LeftOuter }
    public enum QueryDatasourceType { Table, TableOrViewTable, InfoSetQuery, LDB, FourTables }
}

namespace Talberen.Athena.AthenaEngine.Extractor
{
    public enum QueryResult { QueryRun, QueryPreviewRun, HTMLResult }
}

namespace Talberen.Athena.AthenaEngine.QueryResultWriter
{
    public enum ResultWriterType { Excel, ExcelSpreadSheet, Access, SqlServer, SharePointList, XML, Text }

    // Excel's alignment constants, passed to Excel over late binding.
    public enum XlHAlign { xlHAlignCenter = -4108 }
    /// <summary>
    /// Excel receives these numbers, not the names, so the values must stay exactly as they are.
    /// </summary>
    public enum XlVAlign { xlVAlignTop = -4160 }
}
