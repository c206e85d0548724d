/*
 * Base class for the extractors that read data from an SAP system through ERPConnect. The
 * constructor takes a shared SapConnector and picks a result separator and a unicode factor that
 * later parsing and proxy calls depend on. GetDataExtractorObject chooses which concrete subclass
 * to build. The class also fetches server-side result chunks one call at a time, collects
 * authorization failures into a filter table, turns delimited metadata and result rows into
 * DataTables, maps SAP error codes to resource messages and sizes chunks from field widths.
 * InitializeAuthorizationExceptionTable must run before any method that reads or adds
 * authorization failures. Most failure paths close and reopen the shared connection and rethrow as
 * SapExtractorException.
 */
#region Namespace

using System;
using System.Data;
using System.Diagnostics;
using System.Text;
using System.Reflection;
using ERPConnect;
using ERPConnect.Utils;
using log4net;
using Talberen.Athena.AthenaEngine.AppOptions;
using Talberen.Athena.AthenaEngine.ShuttleQuery;
using Talberen.Athena.AthenaEngine.Resource;
using System.Globalization;
using Talberen.Athena.AthenaEngine.Component;

#endregion
namespace Talberen.Athena.AthenaEngine.Extractor
{
    /// <summary>
    /// Concrete extractors implement the abstract query, metadata, search and value-lookup members;
    /// this base holds the connection, separator and field state they share.
    /// </summary>
    public abstract class SapDataExtractor
    {
        #region Public Constants

        /// <summary>
        /// Public and not const, so other code can change this value at run time; no member in this
        /// class reads it.
        /// </summary>
        public static int SQLite_DB_CHUNK_VALUE = 400000;
        /// <summary>
        /// Divisor in CalculateOptimumChunkValue: the estimated byte volume of the whole fetch is
        /// divided by this to decide how many times the record count is halved.
        /// </summary>
        private const long NETWORKLIMIT = 110000000;
        /// <summary>
        /// Dividend in both CalculateApplicationMaxChunkValue overloads; dividing it by the summed
        /// field size of one record gives a record count per chunk.
        /// </summary>
        private const int APPLICATIONLIMIT = 150000000;
        /// <summary>
        /// CalculateOptimumChunkValue splits the fetch if the estimated volume reaches this value
        /// or the record count reaches NOOFRECORDS; below both, the full count is returned.
        /// </summary>
        private const long LOWERLIMIT = 50000000;
        private const long NOOFRECORDS = 500000;

        /// <summary>
        /// Static, so every instance and every static helper here writes to the same log4net
        /// logger.
        /// </summary>
        private readonly static ILog log
       = LogManager.GetLogger(typeof(SapDataExtractor));
        #endregion

        #region | Constants and Private variables |

        /// <summary>
        /// Chunk caps that the three-argument CalculateApplicationMaxChunkValue applies to every
        /// module except RFC_READ_TABLE; the Unicode cap is the lower of the two.
        /// </summary>
        public const int NEW_MODULE_CHUNK_VALUE = 250000;
        public const int NEW_MODULE_CHUNK_VALUE_Unicode = 100000;

        /// <summary>
        /// Prefix that marks a continuation entry in the field collection; GetCompleteFieldName
        /// joins such entries onto the field before them, and FillQueryResultTable puts the same
        /// character in front of values whose caption was changed that way.
        /// </summary>
        protected const string MstrHRClusterFieldIdentifier = "|";

        #endregion
        #region | Public Members |

        /// <summary>
        /// Upper bound enforced by CeilChunkValue and by the three-argument
        /// CalculateApplicationMaxChunkValue.
        /// </summary>
        private const long MAXCHUNKVALUE = 450000;

        /// <summary>
        /// Each subclass that GetDataExtractorObject can return supplies these operations.
        /// </summary>
        public  abstract System.Data.DataSet GetMetaData(string pstrSapTableName);
        public abstract QueryResultDetail GetQueryResult(ExtractorInputDetail pobjQueryRunnableInfo);
        public abstract int GetQueryResultNoOfRecords(ExtractorInputDetail pobjQueryRunnableInfo);
        public abstract System.Data.DataTable SearchSapTable(string[] pstrTableNameExpression, 
            string[] pstrTableDescExpression, SearchTable searchType);
        public abstract System.Data.DataTable SearchSapField(string[] pstrFieldNameExpression, 
            string[] pstrFieldDescExpression, SearchField searchType);

        /// <summary>
        /// Only read and written through IsMainWFMCallSent; no method in this class changes it.
        /// </summary>
        private bool _isMainWFMCallSent = false;
        #endregion 

        #region | Protected Members |

        /// <summary>
        /// Only read and written through QueryRunException; no method here sets it.
        /// </summary>
        private string _queryRunException = null;
        /// <summary>
        /// Only exposed through MdtblAuthFieldsTable; CheckFieldValueAuthorization takes its lookup
        /// table as a parameter instead of reading this field.
        /// </summary>
        private DataTable _mdtblAuthFieldsTable;
        /// <summary>
        /// Field names of the current query; ContinueForNextChunk copies them into the result
        /// detail when chunk 1 is requested.
        /// </summary>
        private string[] _mastrFieldArray;
        /// <summary>
        /// Field rows read by ModifyFieldNames and GetCompleteFieldName; it must be set before
        /// either runs.
        /// </summary>
        private ProxyWFM.FIELDSTable _mFieldCollection;
        /// <summary>
        /// Connection shared with the caller; many catch blocks here close and reopen it, so a
        /// failure in one method resets it for every user of the connector.
        /// </summary>
        private Talberen.Common.SapConnectorApi.SapConnector _mobjSapConnector;
        /// <summary>
        /// Authorization failures collected as FieldName, ObjectName, TableName rows; stays null
        /// until InitializeAuthorizationExceptionTable runs.
        /// </summary>
        private DataTable _mdtFilterAuthDetails;
        /// <summary>
        /// Only exposed through StopDataExtraction; no method in this class reads it.
        /// </summary>
        private bool _stopDataExtraction = false;

        /// <summary>
        /// Abstract four-argument overload implemented by subclasses; the two-argument
        /// GetFieldValues below is concrete and returns a single value string.
        /// </summary>
        public abstract DataTable GetFieldValues(string pstrTableName, string pstrFieldName,
            int pintRecordCount, string pstrFieldType);

        public string QueryRunException
        {
            get { return _queryRunException; }
            set { _queryRunException = value; }
        }
       
        public bool StopDataExtraction
        {
            get { return _stopDataExtraction; }
            set { _stopDataExtraction = value; }
        }

        public bool IsMainWFMCallSent
        {
            get { return _isMainWFMCallSent; }
            set { _isMainWFMCallSent = value; }
        }
        #endregion   

        #region | Protected Constants and Variables |
        /// <summary>
        /// The constructor stores one of these two separators in _mstrSapResultSeprator, depending
        /// on whether the open connection is Unicode.
        /// </summary>
        protected readonly string mstrUnicodedSeprator = "■";
        protected readonly string mstrNonUnicodeSeprator = "\xA0";
        /// <summary>
        /// Empty until the constructor sets it. FillMetaDataTable and FillQueryResultTable split
        /// only on its first character, while PopulateAuthTable_WFM splits on every character in it
        /// and drops empty pieces.
        /// </summary>
        private string _mstrSapResultSeprator = string.Empty;
        /// <summary>
        /// Either 1 or 2 (see GetUnicodeFactor); it is passed to every proxy, field table and
        /// DifferentDataTableCollection this class creates.
        /// </summary>
        private int _mintUnicodeFactor = 1;
        /// <summary>
        /// IntPtr.Zero means no impersonation: ContinueForNextChunk and
        /// ClearUndeletedChunksOnServer impersonate only when a token has been set.
        /// </summary>
        private System.IntPtr _token = System.IntPtr.Zero; //required to start a new thread with authenticated user

        /// <summary>
        /// Write-only: subclasses can replace the failure table but only this class reads it.
        /// </summary>
        protected System.Data.DataTable MdtFilterAuthDetails
        {
            set { _mdtFilterAuthDetails = value; }
        }

        protected string MstrSapResultSeprator
        {
            get { return _mstrSapResultSeprator; }
            set { _mstrSapResultSeprator = value; }
        }

        protected System.Data.DataTable MdtblAuthFieldsTable
        {
            get { return _mdtblAuthFieldsTable; }
            set { _mdtblAuthFieldsTable = value; }
        }

        protected string[] MastrFieldArray
        {
            get { return _mastrFieldArray; }
            set { _mastrFieldArray = value; }
        }

        protected ProxyWFM.FIELDSTable MFieldCollection
        {
            get { return _mFieldCollection; }
            set { _mFieldCollection = value; }
        }

        protected Talberen.Common.SapConnectorApi.SapConnector MobjSapConnector
        {
            get { return _mobjSapConnector; }
            set { _mobjSapConnector = value; }
        }

        protected int MintUnicodeFactor
        {
            get { return _mintUnicodeFactor; }
            set { _mintUnicodeFactor = value; }
        }

        public System.IntPtr ImpersonateToken
        {
            get { return _token; }
            set { _token = value; }
        }

        #endregion

        #region | Constructor |

        /// <summary>
        /// The separator is Unicode only when the connector exists, its connection is open and that
        /// connection is Unicode; otherwise the non-Unicode separator is used. The unicode factor
        /// is read from the connection's IsUnicode flag without the open check, so a closed Unicode
        /// connection gives the non-Unicode separator together with factor 2.
        /// </summary>
        public SapDataExtractor(ref Talberen.Common.SapConnectorApi.SapConnector pobjSapConnector)
        {
            _mobjSapConnector = pobjSapConnector;

            if (_mobjSapConnector != null && _mobjSapConnector.IsConnectionOpen)
            {
                if (_mobjSapConnector.SapConnectionObj.IsUnicode)
                {
                    _mstrSapResultSeprator = mstrUnicodedSeprator;
                }
                else
                {
                    _mstrSapResultSeprator = mstrNonUnicodeSeprator;
                }
            }
            else
            {
                _mstrSapResultSeprator = mstrNonUnicodeSeprator;
            }
            _mintUnicodeFactor = GetUnicodeFactor(pobjSapConnector.SapConnectionObj.IsUnicode);
        }

        #endregion
        
        #region | Method |

        /// <summary>
        /// Replaces any earlier table, so failures collected before are lost. The column order
        /// FieldName, ObjectName, TableName matters: rows are filled by index in
        /// PopulateAuthTable_WFM and CheckFieldValueAuthorization, and CreateFilterAuthString reads
        /// them by index.
        /// </summary>
        public void InitializeAuthorizationExceptionTable()
        {
            _mdtFilterAuthDetails = new DataTable();
            _mdtFilterAuthDetails.Columns.Add(AuthorizationTableColumns.FieldName.ToString(), typeof(string));
            _mdtFilterAuthDetails.Columns.Add(AuthorizationTableColumns.ObjectName.ToString(), typeof(string));
            _mdtFilterAuthDetails.Columns.Add(AuthorizationTableColumns.TableName.ToString(), typeof(string));

        }
        /// <summary>
        /// Returns an empty string when the table is null or has no rows. Otherwise it builds a
        /// header line, then one entry per row numbered from 1 with field, object and table
        /// separated by two spaces, and ends the block with a newline.
        /// </summary>
        public string CreateFilterAuthString()
        {
            string authFilterString = string.Empty;

            if (_mdtFilterAuthDetails != null && _mdtFilterAuthDetails.Rows.Count > 0)
            {
                authFilterString = AthenaEngineResource.EXT_IDM_AuthFilter + Environment.NewLine +
                    AthenaEngineResource.EXT_IDM_Field_Name + "  " + 
                    AthenaEngineResource.EXT_IDM_ObjName + "  " + 
                    AthenaEngineResource.EXT_IDM_Table_Name + Environment.NewLine;

                for (int i = 0; i < _mdtFilterAuthDetails.Rows.Count; i++)
                {
                    authFilterString = authFilterString + (i + 1).ToString() + ") "
                        + _mdtFilterAuthDetails.Rows[i][0].ToString() + "  "
                        + _mdtFilterAuthDetails.Rows[i][1].ToString() + "  " +
                        _mdtFilterAuthDetails.Rows[i][2];
                }
                authFilterString += Environment.NewLine;
            }
            return authFilterString;
        }

        /// <summary>
        /// Reads the DATATYPE column from the DD03L dictionary table for one table and field
        /// through ERPConnect's ReadTable, using the current separator as delimiter. It returns the
        /// first row's value, or null when no row matches.
        /// </summary>
        public string GetFieldSapType(string pstrTableName, string pstrFieldName)
        {
            string strTableName = "DD03L";
            string strFieldType = string.Empty;
            ReadTable tblTableData = new ReadTable(_mobjSapConnector.SapConnectionObj);
            tblTableData.Delimiter = _mstrSapResultSeprator;
            tblTableData.TableName = strTableName;
            tblTableData.AddField("DATATYPE");
            // EscapeQuotes doubles single quotes, so a name such as O'X goes into the filter as
            // 'O''X' and cannot end the literal early.
            tblTableData.WhereClause = "TABNAME = '" + EscapeQuotes(pstrTableName) + "' " + "AND FIELDNAME = '" + EscapeQuotes(pstrFieldName) + "'";
            try
            {
                tblTableData.Run();
                if (tblTableData.Result.Rows.Count > 0)
                {
                    return ((tblTableData.Result.Rows[0][0].ToString()));
                }
                return null;
            }
            catch (ERPException ex)
            {
                log.Error("ERP Error while geeting SAP field type from DD03L", ex);

                // The shared connection is closed and reopened before rethrowing, so later calls
                // on the connector start on a fresh connection.
                _mobjSapConnector.CloseConnection(false);
                _mobjSapConnector.OpenConnection();
                string strErrMsg = string.Empty;
                // The ABAP exception name is preferred; the general message is used only when that
                // name is blank.
                if (ex.ABAPException.Trim().Length > 0)
                {
                    strErrMsg = ex.ABAPException.Trim();
                }
                else
                {
                    strErrMsg = ex.Message.Trim();
                }
                throw new SapExtractorException(strErrMsg);
            }
            catch (Exception ex)
            {
                log.Error("Error while geeting SAP field type from DD03L", ex);
                _mobjSapConnector.CloseConnection(false);
                _mobjSapConnector.OpenConnection();
                throw new SapExtractorException(ex.Message);
            }

        }

        /// <summary>
        /// Looks up the value that an F4 value request returns for one table field. The thread
        /// culture is set from the configured default language first so that resource messages come
        /// out localized.
        /// </summary>
        public string GetFieldValues(string pstrTableName, string pstrFieldName)
        {
            string currentLocale = AppDefaultsOptions.GetLocale(ApplicationOptions.Instance.ApplicationDefault.DefaultLaunguage);

            CultureInfo currentCulture = new CultureInfo(currentLocale);
            System.Threading.Thread.CurrentThread.CurrentCulture = currentCulture;
            System.Threading.Thread.CurrentThread.CurrentUICulture = currentCulture;
             
            // Names are trimmed and uppercased before the blank checks, so a name made only of
            // spaces is rejected as blank.
            pstrTableName = pstrTableName.ToUpper().Trim();
            pstrFieldName = pstrFieldName.ToUpper().Trim();

            // Fails early when the shared connection does not answer a ping, before the connection
            // is closed for the request below.
            if (!_mobjSapConnector.SapConnectionObj.Ping())
            {
                throw new SapExtractorException(AthenaEngineResource.EXT_IDM_NoConnToSap);
            }

            if (string.IsNullOrEmpty(pstrTableName))
            {
                throw new SapExtractorException(AthenaEngineResource.EXT_IDM_BlankTableName);
            }
            if (string.IsNullOrEmpty(pstrFieldName))
            {
                throw new SapExtractorException(AthenaEngineResource.EXT_IDM_FieldNameNull);
            }

            try
            {
                //Closing Rfc Read connection because WFM_RFC_CALL_LEVEL is 1
                _mobjSapConnector.CloseConnection(false);

                // The request runs through its own ProxyBase, built from the shared connection
                // string with an extra parameter appended, not through the shared connection
                // closed above.
                ProxyBase pobjProxyBase = new ProxyBase(_mobjSapConnector.SapConnectionObj.ConnectionString + " USE_SAPGUI=2",MintUnicodeFactor);

                ProxyBase.RETURN_TABTable pobjRETURN_TABTable = pobjProxyBase.RHF4_RFC_FIELD_VALUE_REQUEST(pstrFieldName, pstrTableName);


                // Reached only when the request succeeds; on failure the catch blocks reopen the
                // shared connection instead.
                _mobjSapConnector.OpenConnection();

                // No rows gives null. One row gives its FIELDVAL, or a single space when that
                // value is empty, which keeps it distinct from null. With several rows the row
                // whose RETFIELD equals TABLE-FIELD wins, e.g. table TAB and field FLD match
                // "TAB-FLD"; null if none matches.
                if (pobjRETURN_TABTable.RowCount > 0)
                {
                    if (pobjRETURN_TABTable.RowCount == 1)
                    {
                        if (pobjRETURN_TABTable.Rows[0].FIELDVAL.Length > 0)
                        {
                            return pobjRETURN_TABTable.Rows[0].FIELDVAL;
                        }
                        else
                        {
                            return " ";
                        }
                    }
                    else
                    {
                        for (int intCount = 0; intCount < pobjRETURN_TABTable.RowCount; intCount++)
                        {
                            if (pobjRETURN_TABTable.Rows[intCount].RETFIELD.Equals(pstrTableName + "-" + pstrFieldName))
                            {
                                return pobjRETURN_TABTable.Rows[intCount].FIELDVAL;
                            }
                        }
                        return null;
                    }
                }
                return null;
            }
            catch (ERPException ex)
            {
                log.Error("ERP Error while geeting SAP field value when F4 was hit", ex);

                // Closing if open and then opening if closed means the connection always ends up
                // open, whatever state the failure left it in.
                if (_mobjSapConnector.IsConnectionOpen)
                {
                    _mobjSapConnector.CloseConnection(false);
                }
                if (!_mobjSapConnector.IsConnectionOpen)
                {
                    _mobjSapConnector.OpenConnection();
                }
                string strErrMsg = string.Empty;
                if (ex.ABAPException.Trim().Length > 0)
                {
                    strErrMsg = ex.ABAPException.Trim();
                }
                else
                {
                    strErrMsg = ex.Message.Trim();
                }
                // The field name is passed and the table name is empty, so data-missing codes map
                // to the F4 message that names the field.
                throw new SapExtractorException(FormattedMessage(strErrMsg, string.Empty, pstrFieldName, _mobjSapConnector.SystemName));
            }
            catch (Exception ex)
            {
                log.Error("Error while geeting SAP field value when F4 was hit", ex);

                if (_mobjSapConnector.IsConnectionOpen)
                {
                    _mobjSapConnector.CloseConnection(false);
                }
                if (!_mobjSapConnector.IsConnectionOpen)
                {
                    _mobjSapConnector.OpenConnection();
                }

               throw new SapExtractorException(FormattedMessage(ex.Message.ToString(), string.Empty, pstrFieldName, _mobjSapConnector.SystemName));
            }
        }

        /// <summary>
        /// Fetches one server-side chunk of a query run by query ID. Call it with chunk number 1
        /// first: that call replaces the caller's result object, and later chunks reuse and clear
        /// it. In normal mode the chunk rows are appended and ContinueForNextChunk is set from the
        /// returned pending marker. In trace mode the rows are returned as text. The two no-data
        /// codes are logged and swallowed, and any other failure resets the shared connection and
        /// is rethrown.
        /// </summary>
        public string ContinueForNextChunk(ref QueryResultDetail pobjpQueryResultDetail,
            bool pblnGetSAPTrace, string pstrQueryID, int pintChunkNumber, bool pblnDeleteChunk, bool pblnUseEncoding)
        {
            if (ImpersonateToken != System.IntPtr.Zero)
            {
                ImpersonationUtil.ImpersonateValidUser(ImpersonateToken, false); //On Web running thread as impersonated user
            }

            string currentLocale = AppDefaultsOptions.GetLocale(ApplicationOptions.Instance.ApplicationDefault.DefaultLaunguage);

            CultureInfo currentCulture = new CultureInfo(currentLocale);
            System.Threading.Thread.CurrentThread.CurrentCulture = currentCulture;
            System.Threading.Thread.CurrentThread.CurrentUICulture = currentCulture;

            R3Connection pobjR3Connection =null;
            // Filled through the ref argument of the chunk call. It stays empty when that call
            // fails with one of the swallowed codes.
            DifferentDataTableCollection pobjDifferentDataTableCollection = new DifferentDataTableCollection(MintUnicodeFactor); ;
            int pintRetunResult;
            string pstrIsMoreDataPending = string.Empty;
            string pstrFlag = string.Empty;
            string pstrDelete = string.Empty;

            // Compared without regard to case against the error text; either one means there is
            // nothing more to fetch, so it is not rethrown.
            const string NO_RECORD_FOUND = "NO_RECORD_FOUND";
            const string CHUNKNO_NOT_EXISTING = "CHUNKNO_NOT_EXISTING";

            bool blnContinue = false;

            // Sets the encoding on the shared connection, and it stays in force after this call
            // returns.
            if (pblnUseEncoding)
                MobjSapConnector.SapConnectionObj.SetEncoding(System.Text.Encoding.Default);

            if (pintChunkNumber == 1)
            {
                // A fresh result object with the current separator. Captions are a copy of the
                // field array while AstrFieldList is the array itself, so changing captions later
                // leaves the field list alone.
                pobjpQueryResultDetail = new QueryResultDetail(true);
                pobjpQueryResultDetail.StrResultSeparator = _mstrSapResultSeprator;
                if (_mastrFieldArray != null)
                {
                    string[] pstrFieldCaption = new string[_mastrFieldArray.Length];
                    Array.Copy(_mastrFieldArray, pstrFieldCaption, _mastrFieldArray.Length);

                    pobjpQueryResultDetail.AstrFieldsCaptionsArray = pstrFieldCaption;
                    pobjpQueryResultDetail.AstrFieldList = _mastrFieldArray;
                    pobjpQueryResultDetail.StrHRClusterFieldIdentifier = MstrHRClusterFieldIdentifier;
				}
            }
            else
            {
                if (pobjpQueryResultDetail != null)
                {
                    // Each later call leaves only the current chunk in AlQueryResult, so callers
                    // must take the data out between calls.
                    pobjpQueryResultDetail.AlQueryResult.Clear();
                }
            }

            // The flag is "T" when a trace is wanted and "C" otherwise. The delete flag "D" is
            // sent only together with "C", so a trace request never deletes a chunk.
            if (!pblnGetSAPTrace)
            {
                pstrFlag = "C";
            }
            else
            {
                pstrFlag = "T";
            }

            if (pblnDeleteChunk && pstrFlag == "C")
            {
                pstrDelete = "D";
            }
            try
            {
                ProxyWFM pobjProxyWFM = null;
                // With ExpectedClientVersion of 10000 or more, the call uses a dedicated
                // R3Connection that the finally block closes; below that it uses the shared
                // connection.
                if (_mobjSapConnector.ExpectedClientVersion >= 10000)
                {
                    pobjR3Connection = new R3Connection(_mobjSapConnector.SapConnectionObj.ConnectionString);
                    pobjR3Connection.Open();

                    pobjProxyWFM = new ProxyWFM(pobjR3Connection,
                                                _mobjSapConnector.FMExistence, _mobjSapConnector.ExpectedClientVersion,
                                                _mintUnicodeFactor);
                }
                else
                {
                    pobjProxyWFM = new ProxyWFM(_mobjSapConnector.SapConnectionObj,
                                                _mobjSapConnector.FMExistence, _mobjSapConnector.ExpectedClientVersion,
                                                _mintUnicodeFactor);
                }

                pstrIsMoreDataPending = pobjProxyWFM._WINSHTLQ_QRE_MNG_CHUNK(out pintRetunResult, pintChunkNumber,
                                                                             pstrFlag, 
                                                                             pstrQueryID, 
                                                                             pstrDelete, 
                                                                             ref pobjDifferentDataTableCollection);

                // "-" marks the last chunk. Only then is the authorization section parsed, and a
                // true result means the server reported no data, which stops the chunk loop below.
                if (pstrIsMoreDataPending.Equals("-"))
                {
                    blnContinue = PopulateAuthTable_WFM(pobjDifferentDataTableCollection);
                }
            }
            catch (ERPException erpEx)
            {
                log.Error("ERP Exception occured while executing the chunking module", erpEx);

                string pstrErrMsg = string.Empty;
                _mobjSapConnector.CloseConnection(false);
                _mobjSapConnector.OpenConnection();
                if (erpEx.ABAPException.Trim().Length > 0)
                {
                    pstrErrMsg = erpEx.ABAPException.Trim();
                }
                else
                {
                    pstrErrMsg = erpEx.Message.Trim();
                }

                // Any code other than the two no-data codes becomes a formatted
                // SapExtractorException. Those two fall through, so the method goes on with an
                // empty collection.
                if ((string.Compare(pstrErrMsg, CHUNKNO_NOT_EXISTING, true) != 0) &&
                     (string.Compare(pstrErrMsg, NO_RECORD_FOUND, true) != 0))
                {
                    throw new SapExtractorException(FormattedMessage
                                                        (pstrErrMsg, string.Empty, string.Empty,
                                                         _mobjSapConnector.SystemName));
                }

            }
            catch (Exception ex)
            {
                log.Error("Exception occured while executing the chunking module", ex);

                _mobjSapConnector.CloseConnection(false);
                _mobjSapConnector.OpenConnection();
                if ((string.Compare(ex.Message, CHUNKNO_NOT_EXISTING, true) != 0) &&
                     (string.Compare(ex.Message, NO_RECORD_FOUND, true) != 0))
                {
                    throw new SapExtractorException(FormattedMessage
                                                        (ex.Message.ToString(), string.Empty, string.Empty,
                                                         _mobjSapConnector.SystemName));
                }

            }
            finally
            {
                // The dedicated connection is closed only when it still answers a ping.
                if (pobjR3Connection != null)
                {
                    if (_mobjSapConnector.ExpectedClientVersion >= 10000)
                        if (pobjR3Connection.Ping())
                            pobjR3Connection.Close();
                }

            }
            // Result bookkeeping happens only for a plain data fetch; trace and delete calls leave
            // the result object's counters alone.
            if (!pblnGetSAPTrace && !pblnDeleteChunk)
            {
                if (blnContinue)
                {
                    // The no-data case at the last chunk: the count is zeroed, fetching stops and
                    // no rows are added.
                    pobjpQueryResultDetail.IntRecordCount = 0;
                    pobjpQueryResultDetail.ContinueForNextChunk = false;
                    return string.Empty;
                }
                pobjpQueryResultDetail.AlQueryResult.Add(pobjDifferentDataTableCollection);
                // The count is this chunk's row count, not a total over all chunks.
                pobjpQueryResultDetail.IntRecordCount = pobjDifferentDataTableCollection.RowCount;
                pstrIsMoreDataPending = pstrIsMoreDataPending.Trim();
                // After trimming, only "X" asks for another chunk; "-", an empty marker or any
                // other value ends the loop.
                if (pstrIsMoreDataPending.Length > 0)
                {
                    if (pstrIsMoreDataPending.Equals("X"))
                    {
                        pobjpQueryResultDetail.ContinueForNextChunk = true;
                    }
                    else if (pstrIsMoreDataPending.Equals("-"))
                    {
                        pobjpQueryResultDetail.ContinueForNextChunk = false;
                    }
                    else
                    {
                        pobjpQueryResultDetail.ContinueForNextChunk = false;
                    }

                }
                else
                {
                    pobjpQueryResultDetail.ContinueForNextChunk = false;
                }
            }

            if (pobjDifferentDataTableCollection.RowCount > 0)
            {
                // In trace mode the rows are returned one per line; in every other case the return
                // value is empty.
                if (pblnGetSAPTrace && !pblnDeleteChunk)
                {
                    string strLog = string.Empty;
                    for (int ins = 0; ins < pobjDifferentDataTableCollection.RowCount; ins++)
                    {
                        strLog = strLog + pobjDifferentDataTableCollection.GetRowData(ins) + Environment.NewLine;
                    }
                    return strLog;
                }
            }
            return string.Empty;
        }

        /// <summary>
        /// Asks the server to clear leftover chunks. This runs only when ExpectedClientVersion is
        /// at least 10200; below that the method does nothing. Unlike ContinueForNextChunk, every
        /// failure here resets the shared connection and is rethrown.
        /// </summary>
        public void ClearUndeletedChunksOnServer()
        {
            if (ImpersonateToken != System.IntPtr.Zero)
            {
                ImpersonationUtil.ImpersonateValidUser(ImpersonateToken, false); //On Web running thread as impersonated user
            }

            //Set culture for current thread for localize data
            string currentLocale = AppDefaultsOptions.GetLocale(ApplicationOptions.Instance.ApplicationDefault.DefaultLaunguage);
            CultureInfo currentCulture = new CultureInfo(currentLocale);
            System.Threading.Thread.CurrentThread.CurrentCulture = currentCulture;
            System.Threading.Thread.CurrentThread.CurrentUICulture = currentCulture;

            R3Connection pobjR3Connection = null;
            try
            {
                ProxyWFM pobjProxyWFM = null;

                if (_mobjSapConnector.ExpectedClientVersion >= 10200)
                {
                    pobjR3Connection = new R3Connection(_mobjSapConnector.SapConnectionObj.ConnectionString);
                    pobjR3Connection.Open();
                    log.Info("Sending call for fm chunk deletion (_ELVITRO_QRM_CHUNK_MONITOR)");
                    pobjProxyWFM = new ProxyWFM(pobjR3Connection,
                                                _mobjSapConnector.FMExistence, _mobjSapConnector.ExpectedClientVersion,
                                                _mintUnicodeFactor);
                    // Uses a dedicated connection, so the shared connection is not busy during the
                    // monitor call.
                    pobjProxyWFM._WINSHTLQ_QRM_CHUNK_MONITOR("Q", string.Empty);
                }

            }
            catch (ERPException erpEx)
            {
                log.Error("ERP Exception occured while executing the chunking module", erpEx);

                string pstrErrMsg = string.Empty;
                _mobjSapConnector.CloseConnection(false);
                _mobjSapConnector.OpenConnection();
                if (erpEx.ABAPException.Trim().Length > 0)
                {
                    pstrErrMsg = erpEx.ABAPException.Trim();
                }
                else
                {
                    pstrErrMsg = erpEx.Message.Trim();
                }

                throw new SapExtractorException(FormattedMessage
                                                (pstrErrMsg, string.Empty, string.Empty,
                                                    _mobjSapConnector.SystemName));

            }
            catch (Exception ex)
            {
                log.Error("Exception occured while executing the chunking module", ex);

                _mobjSapConnector.CloseConnection(false);
                _mobjSapConnector.OpenConnection();
     
                throw new SapExtractorException(FormattedMessage
                                                (ex.Message.ToString(), string.Empty, string.Empty,
                                                    _mobjSapConnector.SystemName));

            }
            finally
            {
                if (pobjR3Connection != null)
                {
                    if (_mobjSapConnector.ExpectedClientVersion >= 10200)
                    {
                        if (pobjR3Connection.Ping())
                            pobjR3Connection.Close();
                    }
                }

            }
        }

        /// <summary>
        /// Sends a stop request for the given query ID on a dedicated R3Connection, opened whatever
        /// the client version. Failures are logged and rethrown unchanged, and the shared
        /// connection is not reset.
        /// </summary>
        public void TriggerAbortQueryInSAP(string pstrQueryID)
        {
            R3Connection pobjR3Connection = new R3Connection(_mobjSapConnector.SapConnectionObj.ConnectionString);

            try
            {
                pobjR3Connection.Open();

                ProxyWFM pobjProxyWFM = new ProxyWFM(pobjR3Connection,
                                            _mobjSapConnector.FMExistence, _mobjSapConnector.ExpectedClientVersion,
                                            _mintUnicodeFactor);

                pobjProxyWFM._WINSHTLQ_QRE_QUERY_STOP(pstrQueryID, "A");

            }
            catch (ERPException erpEx)
            {
                log.Error("ERP Exception occured while executing the chunking module", erpEx);

                throw;
            }
            catch (Exception ex)
            {
                log.Error("Exception occured while executing the chunking module", ex);

                throw;
            }
            finally
            {
                if (pobjR3Connection != null)
                {
                    if (_mobjSapConnector.ExpectedClientVersion >= 10000)
                    {
                        if (pobjR3Connection.Ping())
                            pobjR3Connection.Close();
                    }
                }

            }
        }

        /// <summary>
        /// When the function modules exist and the reported WFM version starts with "30", the
        /// shared connection is reopened first. Then the conversation ID of the shared connection
        /// is read by reflection; it is empty if none is found. GetWFMVersion itself makes a server
        /// call on the shared connection.
        /// </summary>
        public string OpenCloseSAPConnection()
        {
            string pstrConnId = string.Empty;
                if (MobjSapConnector.FMExistence)
                {
                   if (GetWFMVersion(MobjSapConnector).Trim().StartsWith("30"))
                    {
                        MobjSapConnector.CloseConnection(false);
                        MobjSapConnector.OpenConnection();
                    }
                }
                //fetch conversation id from R3 connection so we can close it
                pstrConnId = GetConversationID(MobjSapConnector.SapConnectionObj);
            return pstrConnId;
        }

	    /// <summary>
	    /// Captions are assigned by position, so the array needs at least as many entries as the
	    /// table has columns or indexing throws.
	    /// </summary>
	    protected static void SetColumnCaption(ref DataTable dtblQueryResult, string[] astrFieldCaptions)
        {
            int incr = 0;
            foreach (DataColumn oDataColumn in dtblQueryResult.Columns)
            {
                oDataColumn.Caption = astrFieldCaptions[incr];
                incr++;
            }
        }

        /// <summary>
        /// This function fills the authorization failure table from the result of the chunking module
        /// </summary>
        /// <returns></returns>
        protected bool PopulateAuthTable_WFM(DifferentDataTableCollection pobjDiffTableCollection)
        {
            // Returns true only when the collection has rows and the first DATATABLE_4010 row is
            // NO_RECORD_FOUND or TABLE_WITHOUT_DATA, compared without regard to case. Any other
            // first row, or an empty DATATABLE_4010, returns false without touching the failure
            // table. Rows from index 1 on hold the authorization failures.
            if (pobjDiffTableCollection.RowCount > 0)
            {
                if (pobjDiffTableCollection.DATATABLE_4010.RowCount > 0)
                {
                    if ((string.Compare(pobjDiffTableCollection.DATATABLE_4010.Rows[0].WA, "NO_RECORD_FOUND", StringComparison.InvariantCultureIgnoreCase) != 0) &&
                        (string.Compare(pobjDiffTableCollection.DATATABLE_4010.Rows[0].WA, "TABLE_WITHOUT_DATA", StringComparison.InvariantCultureIgnoreCase) != 0))
                    {
                        //exit as we got exceptions
                        return false;
                    }
                }
                else
                {
                    return false;
                }


                for (int incr = 1; incr < pobjDiffTableCollection.DATATABLE_4010.RowCount; incr++)
                {
                    string strTempData = pobjDiffTableCollection.DATATABLE_4010.Rows[incr].WA;
                    // A failure row must split into exactly four pieces, e.g.
                    // "T1<sep>F1<sep>OBJ<sep>X" gives table T1, field F1 and object OBJ; the
                    // fourth piece is not stored and rows of any other length are skipped.
                    string[] pstrBuffer = strTempData.Split(MstrSapResultSeprator.ToCharArray(), StringSplitOptions.RemoveEmptyEntries);

                    if (pstrBuffer.Length == 4)
                    {
                        // Skips duplicates: a row is added only when no existing row has the same
                        // field, table and object. The failure table must already exist, which
                        // means InitializeAuthorizationExceptionTable must have run.
                        if (_mdtFilterAuthDetails.Select(AuthorizationTableColumns.FieldName.ToString() + " = '" + EscapeQuotes(pstrBuffer[1].Trim()) + "'" + "AND "
                            + AuthorizationTableColumns.TableName.ToString() + " = '" + EscapeQuotes(pstrBuffer[0].Trim()) + "'" + "AND "
                            + AuthorizationTableColumns.ObjectName.ToString() + " = '" + EscapeQuotes(pstrBuffer[2]) + "'").Length == 0)
                        {
                            DataRow drowAuthDetails = _mdtFilterAuthDetails.NewRow();
                            drowAuthDetails[0] = pstrBuffer[1];  //Field Name
                            drowAuthDetails[1] = pstrBuffer[2];  //Object Name
                            drowAuthDetails[2] = pstrBuffer[0];  // Table Name
                            _mdtFilterAuthDetails.Rows.Add(drowAuthDetails);
                        }
                    }
                }
                return true;
            }
            return false;
        }

        /// <summary>
        /// This function fills the fields table with the metadata rows of the given table
        /// </summary>
        /// <param name="pobjDifferentDataTableCollection"></param>
        /// <param name="pdtblFiledsTable"></param>
        /// <param name="pstrTableName"></param>
        protected void FillMetaDataTable(DifferentDataTableCollection pobjDifferentDataTableCollection, ref DataTable pdtblFiledsTable, string pstrTableName)
        {
            // Each collection row is split on the first separator character. Rows with fewer than
            // nine pieces, or whose first piece is MANDT or MANDANT, are skipped. Pieces are read
            // by position: 0 name, 1 description, 2 SAP type, 3 size, 4 check table, 5 key flag, 8
            // check-table field, 9 index flag; 6 and 7 are not read. The target table needs the
            // columns made by CreateMetaDataColumns.
            if (pobjDifferentDataTableCollection.RowCount > 0)
            {
                int pintJIncr = 0;
                string pstrTemp = string.Empty;

                for (pintJIncr = 0; pintJIncr < pobjDifferentDataTableCollection.RowCount; pintJIncr++)
                {
                    pstrTemp = pobjDifferentDataTableCollection.GetRowData(pintJIncr);
                    string[] pstrData = pstrTemp.Split(new char[] { _mstrSapResultSeprator.ToCharArray()[0] });
                    // A row is created for every input line but added only when accepted, so
                    // rejected rows never join the table.
                    DataRow MyRow = pdtblFiledsTable.NewRow();
                    if (pstrData.Length >= 9 && !pstrData[0].Trim().Equals("MANDT") && !pstrData[0].Trim().Equals("MANDANT"))
                    {
                        MyRow[MetaDataElementFields.TableName.ToString()] = pstrTableName.Trim();
                        MyRow[MetaDataElementFields.FieldName.ToString()] = pstrData[0].Trim();
                        MyRow[MetaDataElementFields.FieldDesc.ToString()] = pstrData[1].Trim();
                        MyRow[MetaDataElementFields.FieldSapType.ToString()] = pstrData[2].ToString().Trim();
                        // The derived type comes from DataTypeConversion, e.g. "DATS" gives
                        // "Date", while FieldSapType keeps the raw code.
                        MyRow[MetaDataElementFields.FieldType.ToString()] = DataTypeConversion(pstrData[2].ToString()).Trim();
                        MyRow[MetaDataElementFields.FieldSize.ToString()] = pstrData[3].Trim();
                        MyRow[MetaDataElementFields.CheckTable.ToString()] = pstrData[4].Trim();
                        //set PK and Index Flag
                        if (pstrData[5].ToString() == "X")
                            MyRow[MetaDataElementFields.PrimaryKey.ToString()] = true;
                        else
                            MyRow[MetaDataElementFields.PrimaryKey.ToString()] = false;

                        MyRow[MetaDataElementFields.CheckTableField.ToString()] = pstrData[8].Trim();

                        // Nine pieces means not an index field. With ten, the field is an index
                        // field when the last piece is "I". With more than ten, IsIndexField is
                        // left unset.
                        if (pstrData.Length == 9)
                            MyRow[MetaDataElementFields.IsIndexField.ToString()] = false;
                        else if (pstrData.Length == 10)
                        {
                            if (pstrData[9].Trim().Equals("I"))
                                MyRow[MetaDataElementFields.IsIndexField.ToString()] = true;
                            else
                                MyRow[MetaDataElementFields.IsIndexField.ToString()] = false;
                        }

                        pdtblFiledsTable.Rows.Add(MyRow);
                    }
                }
            }
        }

        /// <summary>
        /// This function creates the Datatable structures of metadata
        /// </summary>
        /// <param name="pdtbMetaData"></param>
        protected static void CreateMetaDataColumns(ref DataTable pdtbMetaData)
        {
            // Column names must match those FillMetaDataTable writes; PrimaryKey and IsIndexField
            // are bool, every other column is a string.
            pdtbMetaData.Columns.Add(MetaDataElementFields.TableName.ToString(), typeof(string));
            pdtbMetaData.Columns.Add(MetaDataElementFields.FieldName.ToString(), typeof(string));
            pdtbMetaData.Columns.Add(MetaDataElementFields.FieldDesc.ToString(), typeof(string));
            pdtbMetaData.Columns.Add(MetaDataElementFields.FieldType.ToString(), typeof(string));
            pdtbMetaData.Columns.Add(MetaDataElementFields.FieldSize.ToString(), typeof(string));
            pdtbMetaData.Columns.Add(MetaDataElementFields.CheckTable.ToString(), typeof(string));
            pdtbMetaData.Columns.Add(MetaDataElementFields.PrimaryKey.ToString(), typeof(bool));
            pdtbMetaData.Columns.Add(MetaDataElementFields.FieldSapType.ToString(), typeof(string));
            pdtbMetaData.Columns.Add(MetaDataElementFields.CheckTableField.ToString(), typeof(string));
            pdtbMetaData.Columns.Add(MetaDataElementFields.IsIndexField.ToString(), typeof(bool));
        }

        /// <summary>
        /// This function creates the data colubns for TableInfo data table
        /// </summary>
        /// <param name="pdtbTableInfo"></param>
        protected static void CreateTableInfoColumns(ref DataTable pdtbTableInfo)
        {
            // Three string columns, named from TableInfoFields.
            pdtbTableInfo.Columns.Add(TableInfoFields.TableName.ToString(), typeof(string));
            pdtbTableInfo.Columns.Add(TableInfoFields.TableDesc.ToString(), typeof(string));
            pdtbTableInfo.Columns.Add(TableInfoFields.TableType.ToString(), typeof(string));
        }

        /// <summary>
        /// This function creates the Query Result Table Columns
        /// </summary>
        /// <param name="pdtblQueryResult"></param>
        /// <param name="pastrFieldsArray"></param>
        protected static void CreateQueryResultTableColumns(ref DataTable pdtblQueryResult, string[] pastrFieldsArray)
        {
            // Each column is named and captioned with the field name; because a DataTable rejects
            // duplicate column names, the same name twice makes Columns.Add throw.
            for (int i = 0; i < pastrFieldsArray.Length; i++)
            {
                pdtblQueryResult.Columns.Add(pastrFieldsArray[i].ToString(), typeof(string));
                pdtblQueryResult.Columns[i].Caption = pastrFieldsArray[i];
            }
        }

        /// <summary>
        /// This function creates the Table Search Result Coulmns
        /// </summary>
        /// <param name="pdtblSearchResult"></param>
        protected static void CreateTableSearchResultColumns(ref DataTable pdtblSearchResult)
        {
            // Selection is the only bool column; the other three are strings.
            pdtblSearchResult.Columns.Add(TableSearchResultDT.Selection.ToString(), typeof(bool));
            pdtblSearchResult.Columns.Add(TableSearchResultDT.TableName.ToString(), typeof(string));
            pdtblSearchResult.Columns.Add(TableSearchResultDT.TableType.ToString(), typeof(string));
            pdtblSearchResult.Columns.Add(TableSearchResultDT.TableDesc.ToString(), typeof(string));
        }

        /// <summary>
        /// This function creates the LDB Search Result Columns without selection column
        /// </summary>
        /// <param name="pdtblSearchResult"></param>
        protected static void CreateLDBTSearchResultColumns(ref DataTable pdtblSearchResult)
        {
            // Same as CreateLDBSearchResultColumns but without the Selection column.
            pdtblSearchResult.Columns.Add(LDBSearchResultDT.LDBName.ToString(), typeof(string));
            pdtblSearchResult.Columns.Add(LDBSearchResultDT.LDBDesc.ToString(), typeof(string));
        }

        /// <summary>
        /// This function creates the LDB Search Columns
        /// </summary>
        /// <param name="pdtblSearchResult"></param>
        protected static void CreateLDBSearchResultColumns(ref DataTable pdtblSearchResult)
        {
            pdtblSearchResult.Columns.Add(LDBSearchResultDT.Selection.ToString(), typeof(bool));
            pdtblSearchResult.Columns.Add(LDBSearchResultDT.LDBName.ToString(), typeof(string));
            pdtblSearchResult.Columns.Add(LDBSearchResultDT.LDBDesc.ToString(), typeof(string));
        }

        /// <summary>
        /// This function creates the LDB Search Columns
        /// </summary>
        /// <param name="pdtblSearchResult"></param>
        protected static void CreateLDBDSearchResultColumns(ref DataTable pdtblSearchResult)
        {
            // A single LDBName column.
            pdtblSearchResult.Columns.Add(LDBSearchResultDT.LDBName.ToString(), typeof(string));
        }

        /// <summary>
        /// This function creates the LDB Search Columns
        /// </summary>
        /// <param name="pdtblSearchResult"></param>
        protected static void CreateLDBNodeSearchResultColumns(ref DataTable pdtblSearchResult)
        {
            // Selection is bool; the LDB and node name and description columns are strings.
            pdtblSearchResult.Columns.Add(LDBNodeSearchResultDT.Selection.ToString(), typeof(bool));
            pdtblSearchResult.Columns.Add(LDBNodeSearchResultDT.LDBName.ToString(), typeof(string));
            pdtblSearchResult.Columns.Add(LDBNodeSearchResultDT.LDBNodeName.ToString(), typeof(string));
            pdtblSearchResult.Columns.Add(LDBNodeSearchResultDT.LDBNodeDesc.ToString(), typeof(string));
        }


        /// <summary>
        /// This function Create the colmns of result of the field search
        /// </summary>
        /// <param name="pdtblSearchResult"></param>
        protected static void CreateFieldSearchResultsColumns(ref DataTable pdtblSearchResult)
        {
            // Selection first as bool, then five string columns for the field and its table.
            pdtblSearchResult.Columns.Add(FieldSearchResultDT.Selection.ToString(), typeof(bool));
            pdtblSearchResult.Columns.Add(FieldSearchResultDT.FieldName.ToString(), typeof(string));
            pdtblSearchResult.Columns.Add(FieldSearchResultDT.FieldDesc.ToString(), typeof(string));
            pdtblSearchResult.Columns.Add(FieldSearchResultDT.TableName.ToString(), typeof(string));
            pdtblSearchResult.Columns.Add(FieldSearchResultDT.TableType.ToString(), typeof(string));
            pdtblSearchResult.Columns.Add(FieldSearchResultDT.TableDesc.ToString(), typeof(string));
        }

        /// <summary>
        /// This function Maps and return the corresponding .Net datatype equvalent to SAP datatype
        /// </summary>
        /// <param name="pstrSapType"></param>
        /// <returns></returns>
        protected static String DataTypeConversion(string pstrSapType)
        {
            // The input is trimmed before matching, so " INT4 " gives "Int32". NUMC and every
            // unlisted code give "String". The result is a type name as text, not a Type object.
            string strNetType = string.Empty;
            pstrSapType = pstrSapType.Trim();

            switch (pstrSapType)
            {
                case "INT2":
                case "PREC":
                    strNetType = "Int16";
                    break;

                case "ACCP":
                case "INT4":
                    strNetType = "Int32";
                    break;

                case "INT1":
                    strNetType = "Byte";
                    break;

                case "CHAR":
                case "CLNT":
                case "CUKY":
                case "LANG":
                case "LCHR":
                case "RAW":
                case "RAWSTRING":
                case "SSTRING":
                case "STRING":
                case "VARC":
                case "UNIT":
                case "LRAW":
                    strNetType = "String";
                    break;

                case "CURR":
                case "DEC":
                case "QUAN":
                    strNetType = "Decimal";
                    break;

                case "FLTP":
                    strNetType = "Double";
                    break;

                case "DATS":
                    strNetType = "Date";
                    break;

                case "TIMS":
                    strNetType = "Time";
                    break;

                case "NUMC":
                    strNetType = "String";
                    break;
                default:
                    strNetType = "String";
                    break;
            }
            return strNetType.Trim();
        }

        /// <summary>
        /// Sort and Return the Sorted data table
        /// </summary>
        /// <param name="dtTableToSort"></param>
        /// <param name="pstrSortColumnName"></param>
        /// <param name="pstrSortOrder"></param>
        /// <returns></returns>
        protected static DataTable SortDataTable(DataTable dtTableToSort, string pstrSortColumnName, string pstrSortOrder)
        {
            // The sort is set on the input table's DefaultView, so that view stays sorted after
            // return; ToTable builds a new table in that order, e.g. a sort argument of
            // "FieldName" and "ASC" gives "FieldName ASC".
            DataView dvSortTable = dtTableToSort.DefaultView;
            dvSortTable.Sort = pstrSortColumnName + " " + pstrSortOrder;
            return dvSortTable.ToTable();
        }

        /// <summary>
        /// This function returnes the formatted Message for the respective error exception code;
        /// </summary>
        /// <param name="pstrMessage"></param>
        /// <returns></returns>
        protected string FormattedMessage(string pstrMessage, string pstrTableName, string pstrFieldName, string pstrSystem)
        {
            // Codes are matched after uppercasing. Unlisted codes and QUERYID_ALREADY_EXISTS are
            // returned unchanged in their original case. For table errors the runtime type must be
            // exactly LDBDataExtractor to get the LDB message; a subclass of it does not match.
            switch (pstrMessage.ToString().ToUpper()) //Exception code
            {
                case "TABLE_NOT_VALID":
                case "TABLE_NOT_AVAILABLE":
                    if (GetType().Equals(typeof(Talberen.Athena.AthenaEngine.Extractor.LDBDataExtractor)))
                    {
                        pstrMessage = AthenaEngineResource.EXT_LDB_Not_Supported;
                    }
                    else
                    {
                        pstrMessage = string.Format(AthenaEngineResource.EXT_TABLE_NOT_VALID, pstrTableName, pstrSystem);
                    }
                    break;
                case "TABLE_WITHOUT_DATA":
                case "CHUNKNO_NOT_EXISTING":
                case "NO_RECORD_EXISTS":
                case "NO_RECORD_FOUND":

                    // A field name means an F4 lookup and picks the F4 no-data message; without
                    // one the query no-data message is used.
                    if (!string.IsNullOrEmpty(pstrFieldName))
                    {
                        pstrMessage = string.Format(AthenaEngineResource.EXT_F4_WITHOUT_DATA, pstrFieldName, pstrSystem);
                    }
                    else
                    {
                        pstrMessage = string.Format(AthenaEngineResource.EXT_QUERY_WITHOUT_DATA, pstrSystem);
                    }
                    break;
                case "INCORRECT_VALUE_FOR_TABLE_JOIN":
                    pstrMessage = string.Format(AthenaEngineResource.EXT_INCORRECT_VALUE_FOR_TABLE_JOIN, pstrFieldName, pstrSystem);
                    break;
                case "NOT_AUTHORIZED":
                    pstrMessage = AthenaEngineResource.EXT_USER_NOT_Authorized;

                    break;
                case "FIELD_NOT_VALID":
                    pstrMessage = string.Format(AthenaEngineResource.EXT_FIELD_NOT_VALID, pstrSystem);
                    break;
                case "INVALID_SELECT_STATEMENT":
                    pstrMessage = string.Format(Resource.AthenaEngineResource.EXT_IDM_InvalidSelectQuery);
                    break;
                case "SAME_FIELDS_WITHOUT_ALIAS_NAME":
                    pstrMessage = string.Format(Resource.AthenaEngineResource.EXT_IDM_SameFields_NoAlias);
                    break;
                case "TIME_OUT":
                    pstrMessage = string.Format(Resource.AthenaEngineResource.EXT_IDM_TimeOut);
                    break;
                case "DATA_BUFFER_EXCEEDED":
                    pstrMessage = string.Format(Resource.AthenaEngineResource.EXT_IDM_DataBufferExceeded);
                    break;
                case "QUERYID_ALREADY_EXISTS":
                    break;
                case "QUERYID_OR_RECPERCHUNK_MISSING":
                    pstrMessage = string.Format(Resource.AthenaEngineResource.EXT_IDM_QidOrRecMissing);
                    break;
                case "MAX_QUERY_SIZE_EXCEEDED":
                    pstrMessage = AthenaEngineResource.EXT_IDM_MaxQryLength;
                    break;
                case "MAX_JOINS_EXCEEDED":
                    pstrMessage = AthenaEngineResource.EXT_IDM_JoinsGT24;
                    break;
                case "MAX_WHERE_VALUES_EXCEEDED":
                case "ABOVE_LIMIT_ONE_IN_WHERE_ALLOW":
                    pstrMessage = AthenaEngineResource.EXT_IDM_WhereClausesGTMax;
                    break;
                case "MAX_OUTPUT_FIELDS_EXCEEDED":
                    pstrMessage = AthenaEngineResource.EXT_IDM_OutputFieldsGTMax;
                    break;
                case "NO_FUNCTIONAL_AREA":
                case "NO_QUERY":
                    pstrMessage = string.Format(AthenaEngineResource.EXT_INFOSET_NOT_VALID, pstrTableName, pstrSystem);
                    break;
                case "NO_USERGROUP":
                    pstrMessage = string.Format(AthenaEngineResource.EXT_USERGROUP_NOT_VALID, pstrFieldName, pstrSystem);
                    break;
                case "NO_DATA_FOUND":
                case "NO_DATA_SELECTED":
                    pstrMessage = string.Format(AthenaEngineResource.EXT_NO_DATA_SELECTED, pstrSystem);
                    break;
                case "PROCESS_ABORTED":
                    pstrMessage = AthenaEngineResource.IDM_RunAborted;
                    break;
                case "BGD_NO_AUTHO_FOR_JOB_RELEASED":
                    pstrMessage = AthenaEngineResource.IDM_SAPBackgroundJobAuth;
                    break;
                case "INVALID_REQUEST":
                    pstrMessage = AthenaEngineResource.EXT_INVALID_REQ; //"Invalid request";
                    break;
               
            }

            return pstrMessage;
        }

        /// <summary>
        /// This function Reads the DifferentDataTableCollection and fills the data table pdtblQueryResult
        /// </summary>
        /// <param name="pobjTableCollection"></param>
        /// <param name="pastrFieldsArray"></param>
        /// <param name="pastrFieldsCaptionsArray"></param>
        /// <param name="pdtblQueryResult"></param>
        protected void FillQueryResultTable(DifferentDataTableCollection pobjTableCollection,
            string[] pastrFieldsArray, string[] pastrFieldsCaptionsArray, ref DataTable pdtblQueryResult)
        {
            // A record can span several collection rows: text is joined until splitting gives more
            // pieces than there are fields. Example with three fields: "a<sep>b" gives 2 pieces,
            // so the next row "<sep>c<sep>" is appended, giving 4 pieces and one result row. Text
            // still incomplete after the last row is not added. A row that throws is logged and
            // skipped, and the loop goes on.
            if (pobjTableCollection.RowCount > 0)
            {
                bool blnIsLastRowRead = true;
                string pstrTempColumn = string.Empty;
                for (int COUNTER = pobjTableCollection.RowCount, pintIncrement = 0; pintIncrement < COUNTER; pintIncrement++)
                {
                    try
                    {
                        string[] pstrData = null;
                        if (blnIsLastRowRead)
                        {
                            pstrTempColumn = string.Empty;
                            pstrTempColumn = pobjTableCollection.GetRowData(pintIncrement);
                        }
                        else
                        {
                            pstrTempColumn = pstrTempColumn + pobjTableCollection.GetRowData(pintIncrement);
                        }
                        pstrData = pstrTempColumn.Split(new char[] { _mstrSapResultSeprator.ToCharArray()[0] });
                        if (pstrData.Length - 1 < pastrFieldsArray.Length)
                        {
                            blnIsLastRowRead = false;
                            continue;
                        }
                        else
                        {
                            blnIsLastRowRead = true;
                        }
                        object[] pstrTempArray = new object[pastrFieldsArray.Length];
                        for (int jIntCounter = pastrFieldsArray.Length, i = 0; i < jIntCounter; i++)
                        {
                            // A caption differs from its field name after ModifyFieldNames joined
                            // continuation entries onto it; those values get the "|" prefix, while
                            // plain fields are only trimmed.
                            if (pastrFieldsArray[i].Equals(pastrFieldsCaptionsArray[i]))
                            {
                                pstrTempArray[i] = pstrData[i].Trim();
                            }
                            else
                            {
                                pstrTempArray[i] = "|" + pstrData[i].Trim();
                            }

                        }
                        pdtblQueryResult.Rows.Add(pstrTempArray);
                    }
                    catch (ERPException ex)
                    {
                        log.Error("ERP error while filling query result table", ex);

                        log.Error("Description : " + pintIncrement + " " + pstrTempColumn);
                        log.Error("Exception message: " + ex.ABAPException);
                        log.Error(ex.StackTrace);
                    }
                    catch (Exception ex)
                    {
                        log.Error("Error while filling query result table", ex);

                        log.Error("Description : " + pintIncrement + " " + pstrTempColumn);
                        log.Error("Exception message: " + ex.Message);
                        log.Error(ex.StackTrace);
                    }
                }
            }
        }

        /// <summary>
        /// Does F4 authorization check for the input field and value
        /// </summary>
        /// <param name="pstrTableName">Table name</param>
        /// <param name="pstrFieldName">Field name</param>
        /// <param name="pstrFieldValue">Field value</param>
        /// <param name="pdtblAuthFieldsTable">Authorization objects of the fields</param>
        /// <returns></returns>
        protected bool CheckFieldValueAuthorization(string pstrTableName, string pstrFieldName, string pstrFieldValue, DataTable pdtblAuthFieldsTable)
        {
            // Checks whether the connected user may see one value of a field and records a failure
            // in the filter table otherwise. A qualifier before the first dot is dropped, e.g.
            // "T.F" becomes "F". An empty field name returns false and records nothing. The
            // authorization object is the first match for table and field in pdtblAuthFieldsTable,
            // or empty when none matches.
            R3Connection pobjR3Connection = null;
            string pstrAuthObject = string.Empty;
            string pstrField1 = string.Empty;
            string pstrUserName = string.Empty;
            String pstrField1Value = string.Empty;
            string pstrField2 = string.Empty;
            string pstrField2Value = string.Empty;
            bool hasAuthority = false;

            int index = pstrFieldName.IndexOf(".");
            if (index >= 0)
            {
                pstrFieldName = pstrFieldName.Substring(index + 1);
            }

            if (!string.IsNullOrEmpty(pstrFieldName))
            {
                pstrField1 = "ACTVT";
                pstrField1Value = "03";
                pstrField2 = pstrFieldName.Trim();
                pstrField2Value = pstrFieldValue.Trim();
                pstrUserName = _mobjSapConnector.UserName.Trim().ToUpper();

                //Get corresponding auth object
                DataRow[] drowsFieldAuthentication = pdtblAuthFieldsTable.Select(AuthorizationTableColumns.TableName.ToString() + "='" + EscapeQuotes(pstrTableName.Trim()) + "' AND " + AuthorizationTableColumns.FieldName.ToString() + "='" + EscapeQuotes(pstrFieldName.Trim()) + "'");
                if (drowsFieldAuthentication.Length > 0)
                {

                    pstrAuthObject = drowsFieldAuthentication[0][AuthorizationTableColumns.ObjectName.ToString()].ToString();
                }

                
                pstrAuthObject = pstrAuthObject.ToUpper();

                try
                {
                    pobjR3Connection = new R3Connection(MobjSapConnector.SapConnectionObj.ConnectionString);
                    pobjR3Connection.Open();
                    ProxyNonFM pobjNonFMProxy = new ProxyNonFM(pobjR3Connection,_mintUnicodeFactor);
                    // Success is reported through an exception whose text is USER_IS_AUTHORIZED; a
                    // normal return, or any other error, leaves hasAuthority false.
                    pobjNonFMProxy.AUTHORITY_CHECK(pstrField1, pstrField2, pstrAuthObject, pstrUserName, pstrField1Value, pstrField2Value);
                   
                }
                catch (ERPConnect.ERPException ex)
                {
                    // The dedicated connection is closed only on this error path.
                    pobjR3Connection.Close();
                    string strErrMsg = string.Empty;
                    if (ex.ABAPException.Trim().Length > 0)
                    {
                        strErrMsg = ex.ABAPException.Trim();
                    }
                    else
                    {
                        strErrMsg = ex.Message.Trim();
                    }
                    if (strErrMsg == "USER_IS_AUTHORIZED")
                    {
                        hasAuthority = true;
                    }
                }
                catch (Exception ex)
                {
                    log.Error("ERP error while cheking field value authorization", ex);

                    if (ex.Message.ToString() == "USER_IS_AUTHORIZED")
                    {
                        hasAuthority = true;
                    }
                }
                finally
                {
                    // Runs on every path, so a user not found authorized is always recorded,
                    // skipping duplicates with the same field, table and object. The failure table
                    // must have been created first.
                    if (!hasAuthority)
                    {
                        //Add to filter option/
                        if (_mdtFilterAuthDetails.Select(AuthorizationTableColumns.FieldName.ToString() + " = '" + EscapeQuotes(pstrFieldName.Trim()) + "'" + "AND " + AuthorizationTableColumns.TableName.ToString() + " = '" + EscapeQuotes(pstrTableName.Trim()) + "'" + "AND " + AuthorizationTableColumns.ObjectName.ToString() + " = '" + EscapeQuotes(pstrAuthObject) + "'").Length == 0)
                        {
                            DataRow drowAuthDetails = _mdtFilterAuthDetails.NewRow();
                            drowAuthDetails[0] = pstrFieldName.Trim();  //Field Name
                            drowAuthDetails[1] = pstrAuthObject;        //Object Name
                            drowAuthDetails[2] = pstrTableName;         //Table Name
                            _mdtFilterAuthDetails.Rows.Add(drowAuthDetails);
                        }
                    }
                }
            }
            return hasAuthority;
        }

        /// <summary>
        /// Returns data extractor object
        /// </summary>
        /// <returns>SapDataExtractor</returns>
        public static void GetDataExtractorObject(ref Talberen.Common.SapConnectorApi.SapConnector pobjSapConnector, ref SapDataExtractor pobjExtractor, RunInfo pobjRuninfo)
        {
            // Checked in order: a query run info gives InfoSetQueryDataExtractor and an LDB run
            // info gives LDBDataExtractor. Otherwise the function-module extractor is used when
            // the modules exist and UseFM is on. Failing that, a null run info or a single-table
            // query gives NonFMDataExtractor, and anything else gives NonFMMultiTableExtractor.
            if (pobjRuninfo != null && (Object)pobjRuninfo is RunInfoQuery)
            {
                pobjExtractor = new InfoSetQueryDataExtractor(ref pobjSapConnector);
            }
            else if (pobjRuninfo != null && (Object)pobjRuninfo is RunInfoLDB)
            {
                pobjExtractor = new LDBDataExtractor(ref pobjSapConnector);
            }
            else
            {
                if (pobjSapConnector.FMExistence && ApplicationOptions.Instance.ApplicationDefault.UseFM)
                {
                    pobjExtractor = new WFMDataExtractor(ref pobjSapConnector);
                }
                else
                {
                    if (!ApplicationOptions.Instance.ApplicationDefault.UseFM)
                    {
                        // Side effect on the shared connector: with UseFM off, FMExistence is
                        // cleared, and later callers see it cleared too.
                        pobjSapConnector.FMExistence = false;
                    }

                    if (pobjRuninfo != null && !pobjRuninfo.IsSingleTableQuery)
                    {
                        pobjExtractor = new NonFMMultiTableExtractor(ref pobjSapConnector);
                    }
                    else
                    {
                        pobjExtractor = new NonFMDataExtractor(ref pobjSapConnector);
                    }
                }    
            }
        }

        /// <summary>
        /// Calculates the Theoritical Maximum Chunk Size on the basis of max network capability and returns appropriate value.
        /// </summary>
        /// <param name="pdtMapperData"></param>
        /// <param name="pintNoOfRecordsToFetch"></param>
        /// <returns></returns>
        public static int CalculateOptimumChunkValue(DataTable pdtMapperData, int pintNoOfRecordsToFetch)
        {
            // Worked example: field sizes summing to 1000 and 1,000,000 records give
            // 1,000,000,000, above 50,000,000. 1e9 / 110,000,000 ≈ 9.09, log2 ≈ 3.18, ceiling 4,
            // divider 16, chunk 62,500. Sum 200 with the same count gives ratio ≈ 1.82 and log2 ≈
            // 0.86 < 1, so the power is 1 and 500,000 is capped to 450,000. Sum 10 and 1000
            // records stays below both limits and returns 1000.
            long intTotalSize = 0;
            foreach (DataRow dr in pdtMapperData.Rows)
            {
                intTotalSize += Convert.ToInt32(dr[MapperDataFields.FieldSize.ToString()]);
            }
            long ldApproxNetworkCapability = intTotalSize * pintNoOfRecordsToFetch;
            if (ldApproxNetworkCapability >= LOWERLIMIT || pintNoOfRecordsToFetch >= NOOFRECORDS)
            {
                double ldApproxSize = ldApproxNetworkCapability / (double)NETWORKLIMIT;
                double pdbLn = Math.Log(ldApproxSize, 2);
                int intPower;
                // Even when the volume is below NETWORKLIMIT (log below 1, or negative), a call
                // that reached here is halved at least once.
                if (pdbLn < 1)
                {
                    intPower = 1;
                }
                else
                {
                    intPower = ((int)Math.Ceiling(pdbLn));
                }
                int intDivider = (int)Math.Pow(2, intPower);
                int intChunkSize = pintNoOfRecordsToFetch / intDivider;
                intChunkSize = CeilChunkValue(intChunkSize);
                return intChunkSize;

            }
            return pintNoOfRecordsToFetch;
        }

        /// <summary>
        /// Example: a summed size of 500 gives 150,000,000 / 500 = 300,000; a sum of 100 gives
        /// 1,500,000, capped to 450,000. An empty table or all-zero sizes make the total zero, and
        /// integer division then throws.
        /// </summary>
        public static int CalculateApplicationMaxChunkValue(DataTable pdtMapperData)
        {
            int intTotalSize = 0;
            foreach (DataRow dr in pdtMapperData.Rows)
            {
                intTotalSize += Convert.ToInt32(dr[MapperDataFields.FieldSize.ToString()]);
            }
            int intChunkSize = APPLICATIONLIMIT / intTotalSize;
            intChunkSize = CeilChunkValue(intChunkSize);
            return intChunkSize;
        }

        /// <summary>
        /// Example: a total size of 300 gives 500,000, which is capped to 450,000. RFC_READ_TABLE
        /// keeps that value; other modules are further capped to 250,000, or to 100,000 on Unicode
        /// systems.
        /// </summary>
        public static int CalculateApplicationMaxChunkValue(int intTotalSize, ModuleName penumModuleName, bool IsUnicode)
        {
            int intChunkSize = APPLICATIONLIMIT / intTotalSize;
            if (intChunkSize > MAXCHUNKVALUE)
            {
                intChunkSize = (int)MAXCHUNKVALUE;
            }
            if (!(penumModuleName).Equals(ModuleName.RFC_READ_TABLE))
            {
                if (!IsUnicode)
                {
                    if (intChunkSize > NEW_MODULE_CHUNK_VALUE)
                    {
                        intChunkSize = NEW_MODULE_CHUNK_VALUE;
                    }
                }
                else
                {
                    if (intChunkSize > NEW_MODULE_CHUNK_VALUE_Unicode)
                    {
                        intChunkSize = NEW_MODULE_CHUNK_VALUE_Unicode;
                    }
                }
            }
            return intChunkSize;
        }
            
        /// <summary>
        /// Reads the WFM version string through a select call with action "V" and empty arguments
        /// on the shared connection. The first returned row is split on "=": with three or more
        /// pieces, pieces 1 and 2 are joined back, so "A=B=C=D" gives "B=C"; otherwise the whole
        /// row is returned. No rows gives an empty string. Failures reset the shared connection and
        /// are rethrown.
        /// </summary>
        public static string GetWFMVersion(Talberen.Common.SapConnectorApi.SapConnector mobjSapConnector)
        {
            int lintUnicodeFactor = GetUnicodeFactor(mobjSapConnector.SapConnectionObj.IsUnicode);
            
            ProxyWFM pobjProxyWFM = new ProxyWFM(mobjSapConnector.SapConnectionObj,
                                        mobjSapConnector.FMExistence, mobjSapConnector.ExpectedClientVersion,
                                        lintUnicodeFactor);
            
            ProxyWFM.FIELDSTable pobjFields = new ProxyWFM.FIELDSTable(lintUnicodeFactor);
            ProxyWFM.OPTIONSTable pobject = new ProxyWFM.OPTIONSTable(lintUnicodeFactor);

            DifferentDataTableCollection pobjDifferentDataTableCollection = new DifferentDataTableCollection(lintUnicodeFactor);
            try
            {
                //We will make a fake call to query maintainence with action as "V" 
                pobjProxyWFM._WINSHTLQ_QRE_RFC_SELECT(String.Empty,
                                                 String.Empty,
                                                 0,
                                                 "V",
                                                 string.Empty,
                                                 string.Empty,
                                                 string.Empty,
                                                 mobjSapConnector.UserName.ToString().ToUpper(),
                                                 0, 0, 0,
                                                 ref pobjDifferentDataTableCollection, pobjFields, pobject);
            }
            catch (ERPException erpEx)
            {
                log.Error("ERP error while fetching WFM version", erpEx);

                mobjSapConnector.CloseConnection(false);
                mobjSapConnector.OpenConnection();
                string pstrErrMsg = string.Empty;
                if (erpEx.ABAPException.Trim().Length > 0)
                {
                    pstrErrMsg = erpEx.ABAPException.Trim();
                }
                else
                {
                    pstrErrMsg = erpEx.Message.Trim();
                }

                throw(new SapExtractorException (pstrErrMsg));
            }
            catch (Exception ex)
            {
                log.Error("Error while fetching WFM version", ex);

                mobjSapConnector.CloseConnection(false);
                mobjSapConnector.OpenConnection();
                throw (new SapExtractorException (ex.Message.ToString()));
            }


            if (pobjDifferentDataTableCollection.RowCount > 0)
            {
                // Only the first row is read; any further rows are ignored.
                string[] strData = pobjDifferentDataTableCollection.GetRowData(0).Split('=');

                if (strData.Length >= 3)
                    return strData[1] + "=" + strData[2];
                else
                    return pobjDifferentDataTableCollection.GetRowData(0);
            }
            return string.Empty;
        }

        /// <summary>
        /// Only clamps downward to MAXCHUNKVALUE; zero or negative values are returned as they are.
        /// </summary>
        private static int CeilChunkValue(int pintChunkValue)
        {
            if (pintChunkValue > MAXCHUNKVALUE)
            {
                return (int)MAXCHUNKVALUE;
            }
            else
            {
                return pintChunkValue;
            }
        }

        /// <summary>
        /// Unicode connections get factor 2 and all others 1; the constructor and GetWFMVersion
        /// both derive it here.
        /// </summary>
        private static int GetUnicodeFactor(bool pblnIsUnicode)
        {
            if (!pblnIsUnicode)
            {
                return 1;
            }
            else
            {
                return 2;
            }
        }

        /// <summary>
        /// Doubles single quotes for literals placed in ReadTable WHERE clauses and
        /// DataTable.Select filters; null is returned as null.
        /// </summary>
        private static string EscapeQuotes(string pstrValue)
        {
            if (pstrValue == null)
            {
                return pstrValue;
            }
            return pstrValue.Replace("'", "''");
        }

        // this function is used to get conversation ID of current connection
        // reference-http://sdn.sap.com/irj/scn/wiki?path=/display/codesamples/fcbaa39c-ba72-2925-45a6-f5c9e2c157e1
        private string GetConversationID(R3Connection pobjR3Connection)
        {
            // Reads library-internal state by reflection: it scans the connection's non-public
            // instance fields for one whose type is ERPConnect.RFC_ATTRIBUTES, then reads that
            // value's CPIC_convid field. An empty string means no such field was found. Any
            // reflection error, including a null value, is logged and rethrown.
            string conversationID = string.Empty;
            try
            {
                Type xType = pobjR3Connection.GetType();
                FieldInfo[] ifields = xType.GetFields(BindingFlags.NonPublic | BindingFlags.Instance);
                foreach (FieldInfo f in ifields)
                {
                    string strType = f.FieldType.ToString();
                    if (strType.Equals("ERPConnect.RFC_ATTRIBUTES", StringComparison.InvariantCultureIgnoreCase))
                    {
                        Object t = f.GetValue(pobjR3Connection);
                        FieldInfo[] entities = f.FieldType.GetFields(System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance);
                        foreach (FieldInfo entity in entities)
                        {
                            if (entity.Name.Equals("CPIC_convid", StringComparison.InvariantCultureIgnoreCase))
                            {
                                Object Vl = entity.GetValue(t);
                                conversationID = Vl.ToString();
                                break;
                            }
                        }
                    }
                    // Stops after the first matching field, so at most one attributes field is
                    // read.
                    if (conversationID.Length > 0)
                        break;
                }
            }
            catch (Exception ex)
            {
                log.Error("Error in retrieving Conversation ID: ", ex);

                throw;
            }
            return conversationID;
        }

        /// <summary>
        /// Gives each caption the full name of its field: the field collection holds each field
        /// followed by its "|"-prefixed continuation entries, which are joined to the name.
        /// </summary>
        protected void ModifyFieldNames(ref string[] pastrFieldCaptions)
        {
            // Example: field rows "F1", "|A", "|B", "F2" with two captions give "F1|A|B" and "F2".
            // The loop stops when either the captions or the field rows run out, and any remaining
            // captions are left unchanged.
            int intIndexOfFieldCollection = 0;
            for (int i = 0; i < pastrFieldCaptions.Length && intIndexOfFieldCollection < _mFieldCollection.RowCount; i++)
            {
                string strFieldName = _mFieldCollection.Rows[intIndexOfFieldCollection].FIELDNAME.ToString();
                pastrFieldCaptions[i] = strFieldName + GetCompleteFieldName(ref intIndexOfFieldCollection);
            }
        }

        private string GetCompleteFieldName(ref int pintIndexOfFieldCollection)
        {
            string strFieldCaption = string.Empty;
            // Starts at the row after the field itself. The index is advanced through ref, so the
            // caller's next pass begins at the next row that is not a continuation entry.
            pintIndexOfFieldCollection = pintIndexOfFieldCollection + 1;
            while (pintIndexOfFieldCollection < _mFieldCollection.RowCount && _mFieldCollection.Rows[pintIndexOfFieldCollection].FIELDNAME.ToString().StartsWith(MstrHRClusterFieldIdentifier))
            {
                strFieldCaption = strFieldCaption + _mFieldCollection.Rows[pintIndexOfFieldCollection].FIELDNAME.ToString();
                pintIndexOfFieldCollection = pintIndexOfFieldCollection + 1;
            }
            return strFieldCaption;
        }
        #endregion
    }
}
