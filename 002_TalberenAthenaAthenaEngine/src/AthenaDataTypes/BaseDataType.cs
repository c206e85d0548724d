/*
 * Defines the abstract base for typed condition values, which subclasses specialise per field data
 * type. A value is either user-defined text or comes from a file. A file is a text file or an
 * Excel sheet (sheet, column and row range), read from disk or from an in-memory byte array.
 * GetDataTypeObjectWithValue builds the subclass that matches a field's type and copies an
 * existing value's settings into it. GetActualValue turns file input into one comma-separated
 * list, using the static padding and quoting helpers for each entry.
 */
using System;
using System.Globalization;

using Talberen.Athena.AthenaEngine.Resource;
using Talberen.Athena.AthenaEngine.QueryFieldList;
using Talberen.Athena.AthenaEngine.ShuttleQuery;
using Talberen.Athena.AthenaEngine.QueryResultWriter;
using System.Collections;
using log4net;
using System.IO;

namespace Talberen.Athena.AthenaEngine.AthenaDataTypes
{
  public abstract class BaseDataType
	{
    #region Variables

    /// <summary>
    /// Static, so setting OSCulture changes it for every instance and subclass at once.
    /// </summary>
    private static CultureInfo _osCulture;
    private string _value ;
    private DataValueType _valueType ;
    private FileValueType _fileType ;
    private string _sheetName = string.Empty;
    private string _colName = string.Empty;
    /// <summary>
    /// Defaults to 2 for Excel input, so reading starts at the sheet's second row unless set
    /// otherwise.
    /// </summary>
    private int _startRow = 2 ;
    private bool _useResultFileForInCriteria ;
    private int _endRow ;
    /// <summary>
    /// When set, file reading uses these bytes instead of opening the path held in Value.
    /// </summary>
    private byte[] _valueByteArray; //Related to XP - Load File as Base64
    /// <summary>
    /// Built with useUserOverride false, so it ignores user changes to the OS's en-US settings.
    /// This gives subclasses a fixed format to convert with.
    /// </summary>
    private System.Globalization.CultureInfo _standard_EN_US_Culture = new System.Globalization.CultureInfo("en-US", false);

    #endregion

    #region Public Abstract Methods

    public abstract string ConvertFormattedToRaw(string pstrFormattedValue);

		public abstract string ConvertRawToFormatted(string pstrRawValue);

		public abstract string GetUserDisplayableValueWithQuotes() ;

		public abstract bool SetValue(string pstrValueToSet, DataValueType penumConditionValueType);

    public abstract bool ValidateData(string pstrDataToValidate, ref string result);

    public abstract string GetRunnableValue(bool pblnAddQuotes);

    #endregion

    #region Properties

    public static CultureInfo OSCulture
    {
      get { return BaseDataType._osCulture; }
      set { BaseDataType._osCulture = value; }
    }

    public string Value
		{
			get { return this._value ; }
			set { this._value = value ; }
		}

		public DataValueType ValueType
		{
			get { return this._valueType ; }
			set { this._valueType = value ; }
		}

    public FileValueType FileType
		{
			get { return this._fileType ; }
			set { this._fileType = value ; }
		}

		public bool UseResultFileForInCriteria
		{
			get { return this._useResultFileForInCriteria ; }
			set { this._useResultFileForInCriteria = value ; }
		}
		
		public string SheetName
		{
			get { return this._sheetName; }
			set { this._sheetName = value ; }
		}

    public string ColName
    {
      get { return this._colName; }
      set { this._colName = value; }
    }

		public int StartRow
		{
			get { return this._startRow ; }
			set { this._startRow = value ; }
		}

    public int EndRow
    {
      get { return this._endRow; }
      set { this._endRow = value; }
    }

    /// <summary>
    /// Name of the input file a file value is read from.
    /// </summary>
    public string FileName { get; set; }

    public byte[] ValueByteArray     //Related to XP - Load File as Base64
    {
        get { return _valueByteArray; }
        set { _valueByteArray = value; }
    }

    protected System.Globalization.CultureInfo StandardEnUsCulture
    {
      get { return this._standard_EN_US_Culture; }
    }

    #endregion

    #region Static Functions

    /// <summary>
    /// Chooses the subclass from the field's type and returns null for any type not listed. A
    /// non-null pobjValue must be a BaseDataType, or the cast throws. All value-source settings are
    /// copied from it, including the byte array reference.
    /// </summary>
    public static BaseDataType GetDataTypeObjectWithValue(FieldInfo pobjFieldInfo, object pobjValue)
		{
      BaseDataType objAthenaDataType = null;

      switch (pobjFieldInfo.FieldType)
			{
				case QSDataTypes.Byte:
          objAthenaDataType = new ByteData(pobjFieldInfo);
					break;
				case QSDataTypes.Date:
          objAthenaDataType = new DateData(pobjFieldInfo);
					break;
				case QSDataTypes.Decimal:
          objAthenaDataType = new DecimalData(pobjFieldInfo);
					break;
				case QSDataTypes.Double:
          objAthenaDataType = new DoubleData(pobjFieldInfo);
					break;
				case QSDataTypes.Int32:
          objAthenaDataType = new IntegerData(pobjFieldInfo);
					break;
				case QSDataTypes.String:
          objAthenaDataType = new StringData(pobjFieldInfo);
					break;
				case QSDataTypes.Time:
          objAthenaDataType = new TimeData(pobjFieldInfo);
					break;
        default:
          break;
			}

      if (objAthenaDataType != null && pobjValue != null)
      {
        BaseDataType objBaseDataType = (BaseDataType)pobjValue;
        objAthenaDataType._value = objBaseDataType.Value;
        objAthenaDataType._valueType = objBaseDataType.ValueType;
        objAthenaDataType._colName = objBaseDataType.ColName;
        objAthenaDataType._endRow = objBaseDataType.EndRow;
        objAthenaDataType._fileType = objBaseDataType.FileType;
        objAthenaDataType._sheetName = objBaseDataType.SheetName;
        objAthenaDataType._useResultFileForInCriteria = objBaseDataType.UseResultFileForInCriteria;
        objAthenaDataType._startRow = objBaseDataType.StartRow;
        //Related to XP - Load File as Base64
        objAthenaDataType._valueByteArray = objBaseDataType.ValueByteArray;
      }

      // Initializing the date object - For getting additional properties for date apart from defined properties in base data type
      // Initializing only in the case of constant, because we may not got correct values in file.
      DateData objectToCheck = objAthenaDataType as DateData;
      // Only a DateData holding a constant value gets its extra date setup. Values from a file or
      // user input skip it.
      if (objectToCheck != null && objAthenaDataType._value != null && objAthenaDataType._valueType.Equals(Talberen.Athena.AthenaEngine.QueryFieldList.DataValueType.Constant))
      {
          objectToCheck.InitializeDateConstantObject();
      }

			return objAthenaDataType;
		}

    /// <summary>
    /// Matches case-insensitively, so "int16" and "INT16" both map to Int32. Any unknown name falls
    /// back to String. A null argument throws when ToUpperInvariant is called.
    /// </summary>
    public static QSDataTypes ConvertToQsDataType(string pstrDataType)
      {
          QSDataTypes penumOutput = QSDataTypes.None;
          switch (pstrDataType.ToUpperInvariant()) {
              case "STRING":
                  penumOutput = QSDataTypes.String;
                  break;
              case "DATE":
                  penumOutput = QSDataTypes.Date;
                  break;
              case "TIME":
                  penumOutput = QSDataTypes.Time;
                  break;
              case "INT32":
              case "INT16":
                  penumOutput = QSDataTypes.Int32;
                  break;
              case "DOUBLE":
                  penumOutput = QSDataTypes.Double;
                  break;
              case "DECIMAL":
                  penumOutput = QSDataTypes.Decimal;
                  break;
              case "BYTE":
                  penumOutput = QSDataTypes.Byte;
                  break;
              default:
                  penumOutput = QSDataTypes.String;
                  break;
          }
          return penumOutput;
    }

    /// <summary>
    /// Moves a trailing minus to the front of the trimmed text, so "12.5-" becomes "-12.5" and " 7
    /// " becomes "7". Whitespace-only input is returned untrimmed.
    /// </summary>
    public static string GetMinusInFront(string pstrValue)
		{
			string result = pstrValue.Trim();
			if (!string.IsNullOrEmpty(result))
			{
				if (result[result.Length - 1].Equals('-'))
				{					
					return "-" + result.Substring(0, result.Length - 1);
				}
				return result ;
			}
			return pstrValue ;
		}
			
		/// <summary>
		/// Adds a quote only at an end that lacks one, so "abc" and "'abc" both give "'abc'". Inner
		/// quotes are not escaped, unlike QuoteFileValue. Null or empty input gives "''".
		/// </summary>
		public static string AddQuotesToValue(string pstrStringValue)
		{
			if (!string.IsNullOrEmpty(pstrStringValue))
			{
				string strValue = pstrStringValue ;
				if (!pstrStringValue.StartsWith("'"))
				{
					strValue = "'" + strValue;
				}
				if (!pstrStringValue.EndsWith("'"))
				{
					strValue = strValue + "'";
				}
				return strValue;
			}
			return "''";
		}

    /// <summary>
    /// Pads with zeros only when the text starts with a digit other than 0 and parses whole as a
    /// long. For example, "123" with length 6 becomes "000123", while "0123", "12a" and "-5" stay
    /// unchanged. Text already at or beyond the length is not cut.
    /// </summary>
    public static void GetPaddedValue(ref string pstrConditionString, int pintFieldLength)
    {
      long lngOut = 0;

      if (pstrConditionString.Length > 0 && long.TryParse(pstrConditionString.Substring(0, 1), out lngOut))
      {
        if (pstrConditionString.StartsWith("0").Equals(false))
        {
          if (long.TryParse(pstrConditionString, out lngOut))
            pstrConditionString = pstrConditionString.PadLeft(pintFieldLength, '0');
        }
      }
    }


    #endregion Static Functions

    #region Public / Protected / Private Methods

    /// <summary>
    /// For Excel input, returns the star-joined form used in query XML mapping. For example, file
    /// in.xlsx, sheet Sheet1, column A and rows 2 to 10 give "in.xlsx*Sheet1*A*2*10".
    /// </summary>
    public virtual string GetUserDisplayableValue()
		{
      if (this.ValueType == DataValueType.FileValue)
      {
          if (this.FileType == FileValueType.Excel)
          {
              // Append * for query xml mapping. 
              return this.Value + "*" + SheetName + "*" + ColName + "*" + StartRow.ToString() + "*" + EndRow.ToString();
          }
          else
          {
              return this.Value;
          }         
      }
      return this.Value;
		}

    /// <summary>
    /// At this level the padding flag is ignored and the call goes to the abstract overload.
    /// Subclasses may override it to use the flag.
    /// </summary>
    public virtual string GetRunnableValue(bool pblnAddQuotes, bool pblnDoPadding)
    {
      return this.GetRunnableValue(pblnAddQuotes);
    }

    /// <summary>
    /// Returns user-defined text, quoted if asked, or a comma-separated list read from the file.
    /// Every other value type, Constant included, yields an empty string.
    /// </summary>
    protected string GetActualValue(int pintFieldSize, bool pblnIsPaddingRequired, bool pblnAddQuotes)
    {
      switch (this._valueType)
      {
        case DataValueType.UserDefined:
          if (pblnAddQuotes)
            return BaseDataType.AddQuotesToValue(this.Value);
          else
            return this.Value;
        case DataValueType.FileValue:
          if (this._fileType == FileValueType.Excel)
            return this.ReadExcelFileInputValues(pintFieldSize, pblnIsPaddingRequired, pblnAddQuotes);
          else
            return this.ReadTextFileInputValues(pintFieldSize, pblnIsPaddingRequired, pblnAddQuotes);
        default:
          return string.Empty;
      }
    }

    /// <summary>
    /// Uses ExcelSpreadSheet over the byte array when one is set. Otherwise it uses ExcelCom, but
    /// only if the path in Value exists; if not, it throws a no-file error.
    /// </summary>
    private string ReadExcelFileInputValues(int pintFieldSize, bool pblnIsPaddingRequired, bool pblnAddQuotes)
    {
      string strValue = string.Empty;
      string strValues = string.Empty;
      ArrayList al = new ArrayList();

      ExcelWriter objExcelWriter = null;

      //Related to XP - Load File as Base64
      if (_valueByteArray != null)
      {
          objExcelWriter = new ExcelSpreadSheet();
          ((ExcelSpreadSheet)objExcelWriter).DataSourceStream = this._valueByteArray;
      }
      else if (File.Exists(this.Value))
      {
          objExcelWriter = new ExcelCom();
      }
      else
      {
          throw new AthenaQueryException(string.Format(AthenaEngineResource.RF_IDM_NoFile, "'" + this.Value + "'"));
      }

      try
      {
          // Quote characters are removed from the path before reading. Empty cells are skipped,
          // and each other cell is padded and quoted if asked and then followed by a comma. For
          // example, cells "12", "" and "O'Neil" with quotes give "'12','O''Neil',".
          al = objExcelWriter.GetCriteriaValues(_value.Replace("'", string.Empty), _sheetName, _colName, _startRow, _endRow);

          for (int i = 0; i < al.Count; i++)
          {
              strValue = al[i].ToString();

              if (!string.IsNullOrEmpty(strValue))
              {
                  if (pblnIsPaddingRequired)
                      BaseDataType.GetPaddedValue(ref strValue, pintFieldSize);

                  if (pblnAddQuotes)
                      strValue = BaseDataType.QuoteFileValue(strValue) + ",";
                  else
                      strValue = strValue + ",";

                  strValues += strValue;
              }
          }
      }
      catch (Exception ex)
      {
          logger.Error("Error in reading excel file input values : ", ex);
          // Any read failure is logged and rethrown as AthenaQueryException carrying only the
          // original message.
          throw new AthenaQueryException(ex.Message);
      }

      // Checked outside the try, so an input with no usable values raises the empty-file error
      // directly rather than the rewrapped one.
      if (string.IsNullOrEmpty(strValues.Trim()))
      {
          throw new AthenaQueryException(AthenaEngineResource.RF_IDM_EmptyFile);
      }

      // Drops the final trailing comma, so the example above ends as "'12','O''Neil'".
      return strValues.Substring(0, strValues.Length - 1);
    }

    /// <summary>
    /// Reads one value per line from the byte array or from the existing file at Value. Blank lines
    /// are skipped, while lines are otherwise kept untrimmed. Entries are joined with commas in the
    /// same way as for Excel input, with padding, quoting, error wrapping and the empty check
    /// handled the same.
    /// </summary>
    private string ReadTextFileInputValues(int pintFieldSize, bool pblnIsPaddingRequired, bool pblnAddQuotes)
    {
      string strLineRead = string.Empty;
      string strValues = string.Empty;
      StreamReader streamReader = null;

      //Related to XP - Load File as Base64
      if (_valueByteArray != null)
      {
          streamReader = new StreamReader(new MemoryStream(this._valueByteArray));
      }
      else if (File.Exists(this.Value))
      {
          streamReader = new StreamReader(this.Value);
      }
      else
      {
          throw new AthenaQueryException(string.Format(AthenaEngineResource.RF_IDM_NoFile, "'" + this.Value + "'"));
      }

      try
      {
          while ((strLineRead = streamReader.ReadLine()) != null)
          {
              if (!string.IsNullOrEmpty(strLineRead))
              {
                  if (pblnIsPaddingRequired)
                      BaseDataType.GetPaddedValue(ref strLineRead, pintFieldSize);

                  if (pblnAddQuotes)
                      strLineRead = BaseDataType.QuoteFileValue(strLineRead) + ",";
                  else
                      strLineRead = strLineRead + ",";

                  strValues += strLineRead;
              }
          }
          streamReader.Close();
      }
      catch (Exception ex)
      {
          logger.Error("Error in Reading input values from text file : ", ex);
          throw new AthenaQueryException(ex.Message);
      }

      if (string.IsNullOrEmpty(strValues.Trim()))
      {
          throw new AthenaQueryException(AthenaEngineResource.RF_IDM_EmptyFile);
      }

      return strValues.Substring(0, strValues.Length - 1);
    }

    /// <summary>
    /// Strips one enclosing pair of quotes, doubles any quote inside, and re-wraps the result. For
    /// example, "'ab'" stays "'ab'", "O'Neil" becomes "'O''Neil'", and a lone "'" becomes "''''".
    /// </summary>
    private static string QuoteFileValue(string pstrValue)
    {
      string strInner = pstrValue;
      if (strInner.Length >= 2 && strInner.StartsWith("'") && strInner.EndsWith("'"))
      {
        strInner = strInner.Substring(1, strInner.Length - 2);
      }
      return "'" + strInner.Replace("'", "''") + "'";
    }

    #endregion

    #region Log4Net Assignment

    private static readonly ILog logger = LogManager.GetLogger(typeof(BaseDataType));

    #endregion Lg4Net Assignment
	}

  #region Data Type Exception class

  /// <summary>
  /// Special type of exception to take care of Base data type objects
  /// </summary>
  public class BaseDataTypeException:System.ApplicationException
  {
      /// <summary>
      /// Constructor
      /// </summary>
      /// <param name="strUserMessage">
      /// Message to be shown to the user
      /// </param>
      public BaseDataTypeException(string strUserMessage):base(strUserMessage){}

      /// <summary>
      /// Constructor to include inner exception details as well.
      /// </summary>
      /// <remarks>
      /// <para>Set the <see cref="innerException"/> to the exception that was 
      /// caught which is the underlying cause of this exception.</para>
      /// <para>Set the <see cref="strUserMessage"/> to the message you would
      /// like the user to see in the Exception dialog</para>
      /// </remarks>
      /// <param name="strUserMessage">Message to display to the user when the
      /// exception is handled at the application level</param>
      /// <param name="innerException">Exception that is the underlying cause of
      /// this exception to be thrown</param>
      public BaseDataTypeException(string strUserMessage,
          Exception innerException):base(strUserMessage, innerException){}
  }

  #endregion Data Type Exception
}
