/*
 * Wraps a settings DataTable and exposes each application default as a typed property backed by
 * the first row of that table. Each table-backed getter re-reads row 0 on every call and converts
 * the cell. It caches the result in a private field, and falls back to that field or a fixed
 * default when the table has no rows or a cell can't be used. Setters validate and normalise the
 * value, write the field and then row 0, so changes land in the caller's own DataTable. Locale
 * codes and ApplicationLanguage values pass through the two static mapping methods, and sheet
 * names pass through a private Excel name check.
 */
using System;
using System.Data;
using Talberen.Athena.AthenaEngine;
using System.Reflection;
using Talberen.Athena.AthenaEngine.Resource;

namespace Talberen.Athena.AthenaEngine.AppOptions
{
    /// <summary>
    /// Every cell lookup uses the ToString() of an AppDefaultsOptionsTableFields member as the
    /// column name, so each option needs a column named exactly like its enum member.
    /// </summary>
    public class AppDefaultsOptions
    {
        #region Constructor

        /// <summary>
        /// Keeps a reference to the caller's table rather than a copy, so setters mutate that table
        /// directly and getters see changes other code makes to it. Neither rows nor columns are
        /// checked here; a table with zero rows makes the properties fall back to their private
        /// fields.
        /// </summary>
        public AppDefaultsOptions(DataTable pdtAppDefaultsOptions)
        {
            mdtAppDefaultsOptions = pdtAppDefaultsOptions;
        }

        #endregion

        #region Properties

        /// <summary>
        /// Specifies the current language
        /// </summary>
        private string _newLaunguage = string.Empty;

        /// <summary>
        /// Result file path
        /// </summary>
        private string _defaultPathResultFile = string.Empty;

        /// <summary>
        /// Query file path
        /// </summary>
        private string _defaultPathQryFile = string.Empty;

        /// <summary>
        /// Log file path
        /// </summary>
        private string _defaultPathLogFile = string.Empty;

        /// <summary>
        /// ALF file path
        /// </summary>
        private string _defaultPathALF = string.Empty;

        /// <summary>
        /// DDF file path
        /// </summary>
        private string _defaultPathDDFile = string.Empty;

        /// <summary>
        /// Specifies the sheet name
        /// </summary>
        private string _defaultSheetName = string.Empty;

        /// <summary>
        /// Default application language
        /// </summary>
        private ApplicationLanguage _defaultLauguage = ApplicationLanguage.English;
        /// <summary>
        /// Flag to enable / disable add in
        /// </summary>
        private bool _enableAddin;

        /// <summary>
        /// Number of records to be displayed
        /// </summary>
        private int _previewRecords;

        /// <summary>
        /// Start row
        /// </summary>
        private int _startRow;

        /// <summary>
        /// Specifies the log file colum
        /// </summary>
        private string _logColumn = string.Empty;

        /// <summary>
        /// Specifies whether log file column speced
        /// </summary>
        private bool _logColumnSpecified;

        /// <summary>
        /// Use SAP format to download data.
        /// </summary>
        private bool _useSAPFormatToDownloadData;

        /// <summary>
        /// Default number of records to download
        /// </summary>
        private int _defaultNumberOfRecordsToDownload;

        /// <summary>
        /// Last value read from or written to the LastRunAsAppType cell; it holds the enum's zero
        /// value until the table supplies one.
        /// </summary>
        private RunAsAppType _lastRunAsAppType;

        /// <summary>
        /// Returned unchanged when the table has no rows or its FileOpenMaxAttempt cell is blank,
        /// so 10 is the effective default attempt count.
        /// </summary>
        private byte _fileOpenMaxAttempt = 10;

        /// <summary>
        /// Initial window size and also the minimum both size properties clamp to; whenever a row
        /// exists, the getters overwrite these fields through TryParse.
        /// </summary>
        private int _sizeX = 814, _sizeY = 630;

        /// <summary>
        /// Window position; stays 0 until read or set, and both properties lift negatives to 0.
        /// </summary>
        private int _locationX, _locationY;

        /// <summary>
        /// bool.TryParse in the getter resets this to false whenever the cell text isn't a boolean.
        /// </summary>
        private bool _isMaximized;

        /// <summary>
        /// Cached UseFM value, returned as is when the table is empty or the cell is blank.
        /// </summary>
        private bool _useFM;

        public bool UseFM
        {
            get
            {
                // The length check skips conversion for blank cells: a DBNull cell gives an empty
                // string from ToString(), so an unfilled row keeps the cached value instead of
                // reaching Convert.ToBoolean.
                if (mdtAppDefaultsOptions.Rows.Count != 0
                    && mdtAppDefaultsOptions.Rows[0][(AppDefaultsOptionsTableFields.UseFM).ToString()].ToString().Length > 0)
                {
                    _useFM = Convert.ToBoolean(mdtAppDefaultsOptions.Rows[0][(AppDefaultsOptionsTableFields.UseFM).ToString()]);
                }
                return _useFM;
            }
            set
            {
                // The field is updated even with no rows, so a later get on an empty table returns
                // this value.
                _useFM = value;
                if (mdtAppDefaultsOptions.Rows.Count != 0)
                {
                    mdtAppDefaultsOptions.Rows[0][(AppDefaultsOptionsTableFields.UseFM).ToString()] = _useFM;
                }
            }
        }

        /// <summary>
        /// Held only in memory: unlike the other properties it never reads or writes the table, so
        /// its value lives only as long as this instance.
        /// </summary>
        public string NewLanguage
        {
            get
            {
                return _newLaunguage;
            }
            set
            {
                _newLaunguage = value;
            }
        }

        public string DefaultPathResultFile
        {
            get
            {
                // Reads the stored folder on every call, so the result includes the trailing
                // backslash the setter added when a row existed.
                if (mdtAppDefaultsOptions.Rows.Count != 0)
                {
                    _defaultPathResultFile = mdtAppDefaultsOptions.Rows[0][(AppDefaultsOptionsTableFields.DefaultPathResultSource).ToString()].ToString();
                }
                return _defaultPathResultFile;
            }
            set
            {
                // Null and empty paths are rejected before anything is stored, so this setter
                // never puts an empty folder into the field or the cell.
                if (value == null)
                {
                    throw new ArgumentNullException("DefaultPathResultFile");
                }

                if (value.Length == 0)
                {
                    throw (new ArgumentException(Resource.AthenaEngineResource.IDM_InvalidValue + ": \"" + value + "\"", "DefaultPathResultFile"));
                }
                // With an empty table only the field changes, and it keeps the raw value without a
                // trailing backslash and without creating the folder.
                _defaultPathResultFile = value;

                if (mdtAppDefaultsOptions.Rows.Count != 0)
                {
                    // Normalises to a trailing backslash, e.g. C:\Results becomes C:\Results\, so
                    // a file name can be appended directly.
                    if (!_defaultPathResultFile.EndsWith(@"\"))
                    {
                        _defaultPathResultFile += @"\";
                    }

                    // Directory.CreateDirectory also builds missing parent folders; if it throws
                    // for an invalid or inaccessible path, the field already holds the new value
                    // while the cell keeps the old one.
                    if (!System.IO.Directory.Exists(_defaultPathResultFile))
                    {
                        System.IO.Directory.CreateDirectory(_defaultPathResultFile);

                    }
                    // The cell gets the normalised path, so the next get returns it with the
                    // trailing backslash.
                    mdtAppDefaultsOptions.Rows[0][(AppDefaultsOptionsTableFields.DefaultPathResultSource).ToString()] = _defaultPathResultFile;
                }
            }
        }

        public string DefaultPathQryFile
        {
            get
            {
                // This property reads the DefaultPathQXRFile column, whose name differs from the
                // property's.
                if (mdtAppDefaultsOptions.Rows.Count != 0)
                {
                    _defaultPathQryFile = mdtAppDefaultsOptions.Rows[0][(AppDefaultsOptionsTableFields.DefaultPathQXRFile).ToString()].ToString();
                }
                return _defaultPathQryFile;
            }
            set
            {
                if (value == null)
                {
                    throw new ArgumentNullException("DefaultPathQryFile");
                }

                if (value.Length == 0)
                {
                    throw (new ArgumentException(Resource.AthenaEngineResource.IDM_InvalidValue + ": \"" + value + "\"", "DefaultPathQryFile"));
                }
                _defaultPathQryFile = value;

                if (mdtAppDefaultsOptions.Rows.Count != 0)
                {
                    // Same handling as the result path: the backslash is appended and the folder
                    // created only when row 0 exists.
                    if (!_defaultPathQryFile.EndsWith(@"\"))
                    {
                        _defaultPathQryFile += @"\";
                    }

                    if (!System.IO.Directory.Exists(_defaultPathQryFile))
                    {
                        System.IO.Directory.CreateDirectory(_defaultPathQryFile);

                    }
                    // Written after the folder exists, so the stored path names a directory that
                    // was present at this point.
                    mdtAppDefaultsOptions.Rows[0][(AppDefaultsOptionsTableFields.DefaultPathQXRFile).ToString()] = _defaultPathQryFile;
                }
            }
        }

        public string DefaultPathLogFile
        {
            get
            {
                if (mdtAppDefaultsOptions.Rows.Count != 0)
                {
                    // Reads the DefaultPathLogFile cell; with no rows the last value set on this
                    // instance is returned.
                    _defaultPathLogFile = mdtAppDefaultsOptions.Rows[0][(AppDefaultsOptionsTableFields.DefaultPathLogFile).ToString()].ToString();
                }
                return _defaultPathLogFile;
            }
            set
            {
                if (value == null)
                {
                    throw new ArgumentNullException("DefaultPathLogFile");
                }

                if (value.Length == 0)
                {
                    throw (new ArgumentException(Resource.AthenaEngineResource.IDM_InvalidValue + ": \"" + value + "\"", "DefaultPathLogFile"));
                }
                _defaultPathLogFile = value;

                if (mdtAppDefaultsOptions.Rows.Count != 0)
                {
                    // Same trailing-backslash and folder-creation steps as the other path setters,
                    // again only when a row exists.
                    if (!_defaultPathLogFile.EndsWith(@"\"))
                    {
                        _defaultPathLogFile += @"\";
                    }

                    if (!System.IO.Directory.Exists(_defaultPathLogFile))
                    {
                        System.IO.Directory.CreateDirectory(_defaultPathLogFile);

                    }
                    mdtAppDefaultsOptions.Rows[0][(AppDefaultsOptionsTableFields.DefaultPathLogFile).ToString()] = _defaultPathLogFile;
                }
            }
        }

        public string DefaultPathALF
        {
            get
            {
                if (mdtAppDefaultsOptions.Rows.Count != 0)
                {
                    // Reads the DefaultPathALF cell on every call, replacing the cached value.
                    _defaultPathALF = mdtAppDefaultsOptions.Rows[0][(AppDefaultsOptionsTableFields.DefaultPathALF).ToString()].ToString();
                }
                return _defaultPathALF;
            }
            set
            {
                if (value == null)
                {
                    throw new ArgumentNullException("DefaultPathALF");
                }

                if (value.Length == 0)
                {
                    throw (new ArgumentException(Resource.AthenaEngineResource.IDM_InvalidValue + ": \"" + value + "\"", "DefaultPathALF"));
                }
                _defaultPathALF = value;

                if (mdtAppDefaultsOptions.Rows.Count != 0)
                {
                    // Same normalisation as the other path setters: "D:\Lists" is stored as
                    // "D:\Lists\" and the folder is created if missing.
                    if (!_defaultPathALF.EndsWith(@"\"))
                    {
                        _defaultPathALF += @"\";
                    }

                    if (!System.IO.Directory.Exists(_defaultPathALF))
                    {
                        System.IO.Directory.CreateDirectory(_defaultPathALF);

                    }
                    mdtAppDefaultsOptions.Rows[0][(AppDefaultsOptionsTableFields.DefaultPathALF).ToString()] = _defaultPathALF;
                }
            }
        }


        /// <summary>
        /// Returns/sets the sheet name
        /// </summary>
        public string DefaultSheetName
        {
            get
            {
                // No validation on read: whatever text the cell holds is returned, even if the
                // setter would reject it.
                if (mdtAppDefaultsOptions.Rows.Count != 0)
                {
                    _defaultSheetName = mdtAppDefaultsOptions.Rows[0][(AppDefaultsOptionsTableFields.SheetName).ToString()].ToString();
                }
                return _defaultSheetName;
            }
            set
            {
                // Null is checked separately so that it raises ArgumentNullException;
                // VaidateSheetName rejects empty, over-long and forbidden-character names, which
                // raise ArgumentException instead.
                if (value == null)
                {
                    throw new ArgumentNullException("DefaultSheetName");
                }

                if (!VaidateSheetName(value))
                {
                    throw (new ArgumentException(Resource.AthenaEngineResource.IDM_InvalidValue + ": \"" + value + "\"", "DefaultSheetName"));
                }
                // Unlike the paths, a sheet name is stored exactly as given, with no trimming or
                // other normalisation.
                _defaultSheetName = value;
                if (mdtAppDefaultsOptions.Rows.Count != 0)
                {
                    mdtAppDefaultsOptions.Rows[0][(AppDefaultsOptionsTableFields.SheetName).ToString()] = _defaultSheetName;
                }
            }
        }

        /// <summary>
        /// Returns/sets flag to enable / disable addin
        /// </summary>
        public bool EnableAddin
        {
            get
            {
                // Convert.ToBoolean on the cell text accepts only "True" or "False" in any case;
                // blank or other text throws FormatException.
                if (mdtAppDefaultsOptions.Rows.Count != 0)
                {
                    try
                    {
                        _enableAddin = Convert.ToBoolean(mdtAppDefaultsOptions.Rows[0][(AppDefaultsOptionsTableFields.EnableAddin).ToString()].ToString());
                    }
                    catch (Exception ex)
                    {
                        log.Error("Error in enabling addin : ", ex);
                        // The fallback is a fixed false rather than the previously cached value,
                        // so a bad cell always reads as disabled.
                        _enableAddin = false;
                    }
                }
                return _enableAddin;
            }
            set
            {
                _enableAddin = value;
                if (mdtAppDefaultsOptions.Rows.Count != 0)
                {
                    // The bool itself goes into the cell, and reading it back through ToString()
                    // gives "True" or "False", which the getter parses.
                    mdtAppDefaultsOptions.Rows[0][(AppDefaultsOptionsTableFields.EnableAddin).ToString()] = _enableAddin;
                }
            }
        }

        public int PreviewRecords
        {
            get
            {
                if (mdtAppDefaultsOptions.Rows.Count != 0)
                {
                    try
                    {
                        // A blank or non-numeric cell makes Convert.ToInt32 throw, e.g. "25" reads
                        // as 25 while "abc" or "" reads as the fallback below.
                        _previewRecords = Convert.ToInt32(mdtAppDefaultsOptions.Rows[0][(AppDefaultsOptionsTableFields.PreviewRecords).ToString()].ToString());
                    }
                    catch (Exception ex)
                    {
                        log.Error("Error in getting number of preview records : ", ex);
                        // Ten is the fixed fallback for an unreadable cell; an empty table instead
                        // returns the cached field, which starts at 0.
                        _previewRecords = 10;
                    }
                }
                return _previewRecords;
            }
            set
            {
                // No range check here, so zero or negative counts are stored as given.
                _previewRecords = value;
                if (mdtAppDefaultsOptions.Rows.Count != 0)
                {
                    mdtAppDefaultsOptions.Rows[0][(AppDefaultsOptionsTableFields.PreviewRecords).ToString()] = _previewRecords;
                }
            }
        }

        public int StartRow
        {
            get
            {
                if (mdtAppDefaultsOptions.Rows.Count != 0)
                {
                    try
                    {
                        // Parsed from text like the other numeric options; a blank or non-numeric
                        // cell falls to the catch.
                        _startRow = Convert.ToInt32(mdtAppDefaultsOptions.Rows[0][(AppDefaultsOptionsTableFields.StartRow).ToString()].ToString());
                    }
                    catch (Exception ex)
                    {
                        log.Error("Error in getting start row : ", ex);
                        // Two is the fixed fallback for an unreadable cell, independent of the
                        // cached value.
                        _startRow = 2;
                    }
                }
                return _startRow;
            }
            set
            {
                // Accepts 0 through ExcelWriter.Xl2007RowCount inclusive; anything outside raises
                // a plain Exception carrying IDM_InvalidStartRow, not an ArgumentException.
                if (value < 0 || value > Talberen.Athena.AthenaEngine.QueryResultWriter.ExcelWriter.Xl2007RowCount)
                {
                    throw new Exception(AthenaEngineResource.IDM_InvalidStartRow);
                }
                _startRow = value;

                if (mdtAppDefaultsOptions.Rows.Count != 0)
                {
                    mdtAppDefaultsOptions.Rows[0][(AppDefaultsOptionsTableFields.StartRow).ToString()] = _startRow;
                }
            }
        }

        public bool UseSAPFormatToDownloadData
        {
            get
            {
                if (mdtAppDefaultsOptions.Rows.Count != 0)
                {
                    try
                    {
                        // Same text-to-boolean conversion as EnableAddin; only "True" or "False"
                        // in any case parse.
                        _useSAPFormatToDownloadData = Convert.ToBoolean(mdtAppDefaultsOptions.Rows[0][(AppDefaultsOptionsTableFields.UseSAPFormatToDownloadData).ToString()].ToString());
                    }
                    catch (Exception ex)
                    {
                        log.Error("Error in AppDefaultsOptions : ", ex);
                        // An unreadable cell reads as false and is logged, rather than returning
                        // the cached value.
                        _useSAPFormatToDownloadData = false;
                    }
                }
                return _useSAPFormatToDownloadData;
            }
            set
            {
                _useSAPFormatToDownloadData = value;

                if (mdtAppDefaultsOptions.Rows.Count != 0)
                {
                    mdtAppDefaultsOptions.Rows[0][(AppDefaultsOptionsTableFields.UseSAPFormatToDownloadData).ToString()] = _useSAPFormatToDownloadData;
                }
            }
        }

        public int DefaultNumberOfRecordsToDownload
        {
            get
            {
                if (mdtAppDefaultsOptions.Rows.Count != 0)
                {
                    try
                    {
                        // A blank cell throws FormatException here and reads as 100 below; "250"
                        // reads as 250.
                        _defaultNumberOfRecordsToDownload = Convert.ToInt32(mdtAppDefaultsOptions.Rows[0][(AppDefaultsOptionsTableFields.DefaultNumberOfRecordsToDownload).ToString()].ToString());
                    }
                    catch (Exception ex)
                    {
                        log.Error("Error in getting default number of records to download : ", ex);
                        _defaultNumberOfRecordsToDownload = 100;
                    }
                }
                return _defaultNumberOfRecordsToDownload;
            }
            set
            {
                // Zero is allowed; only negative counts are rejected.
                if (value < 0)
                {
                    throw (new ArgumentException(Resource.AthenaEngineResource.IDM_InvalidValue + ": \"" + value + "\"", "DefaultNumberOfRecordsToDownload"));
                }

                _defaultNumberOfRecordsToDownload = value;

                if (mdtAppDefaultsOptions.Rows.Count != 0)
                {
                    mdtAppDefaultsOptions.Rows[0][(AppDefaultsOptionsTableFields.DefaultNumberOfRecordsToDownload).ToString()] = _defaultNumberOfRecordsToDownload;
                }
            }
        }

        public ApplicationLanguage DefaultLaunguage
        {
            get
            {
                if (mdtAppDefaultsOptions.Rows.Count != 0)
                {
                    try
                    {
                        // The Locale cell holds a culture code such as "fr-FR", not the enum
                        // value.
                        string _strLocale = Convert.ToString(mdtAppDefaultsOptions.Rows[0][(AppDefaultsOptionsTableFields.Locale).ToString()].ToString());
                           
                        // An empty cell means no language was saved, so the installed UI culture
                        // decides, e.g. an installed "de-DE" gives German and "en-GB" falls to
                        // English through the default branch.
                        if(string.IsNullOrEmpty(_strLocale))
                        {
                            _strLocale=System.Globalization.CultureInfo.InstalledUICulture.ToString();
                        }
                        _defaultLauguage = GetApplicationLanguage(_strLocale);
                    }
                    catch (Exception ex)
                    {
                        // A failure reading the Locale cell, such as a missing column, still
                        // yields a language from the installed culture instead of propagating.
                        log.Error("Error in getting the default language: ", ex);
                        _defaultLauguage = GetApplicationLanguage(System.Globalization.CultureInfo.InstalledUICulture.ToString());
                    }

                }
                else
                {
                    // With no rows the cached field is not returned; the installed culture decides
                    // even if a value was set on this instance.
                    _defaultLauguage = GetApplicationLanguage(System.Globalization.CultureInfo.InstalledUICulture.ToString());
                }
                return _defaultLauguage;
            }
            set
            {
                _defaultLauguage = value;
                if (mdtAppDefaultsOptions.Rows.Count != 0)
                {
                    // Stored as a locale code, so the round trip is English to "en-US" to English;
                    // any value GetLocale doesn't map is stored as "en-US".
                    mdtAppDefaultsOptions.Rows[0][(AppDefaultsOptionsTableFields.Locale).ToString()] = GetLocale(_defaultLauguage);
                }
            }
        }

        public bool LogColumnSpecified
        {
            get
            {
                if (mdtAppDefaultsOptions.Rows.Count != 0)
                {
                    try
                    {
                        // Parsed like the other text-backed booleans; anything other than "True"
                        // or "False" reads as false.
                        _logColumnSpecified = Convert.ToBoolean(mdtAppDefaultsOptions.Rows[0][(AppDefaultsOptionsTableFields.LogColumnSpecified).ToString()].ToString());
                    }
                    catch (Exception ex)
                    {
                        log.Error("Error in getting the specified log column : ", ex);
                        _logColumnSpecified = false;
                    }
                }
                return _logColumnSpecified;
            }
            set
            {
                _logColumnSpecified = value;
                if (mdtAppDefaultsOptions.Rows.Count != 0)
                {
                    mdtAppDefaultsOptions.Rows[0][(AppDefaultsOptionsTableFields.LogColumnSpecified).ToString()] = _logColumnSpecified;
                }
            }
        }

        public string LogColumn
        {
            get
            {
                if (mdtAppDefaultsOptions.Rows.Count != 0)
                {
                    // Reads the LogColumnXL column, which is a different name from the property's.
                    _logColumn = mdtAppDefaultsOptions.Rows[0][(AppDefaultsOptionsTableFields.LogColumnXL).ToString()].ToString();
                }
                return _logColumn;
            }
            set
            {
                // Null is refused, but an empty string is accepted and clears the log column.
                if (value == null)
                {
                    throw new ArgumentNullException("LogColumn");
                }

                int _intLogColumn = 0;
                // These receive the row and column from ExcelWriter.ValidateLogCell_Column and are
                // not used after the call.
                int _outRow=0 ;
                int _outColumn=0;

                // Allow blank column value
                if (value.Length > 0)
                {
                    // Validate for cell value
                    if (!Talberen.Athena.AthenaEngine.QueryResultWriter.ExcelWriter.ValidateLogCell_Column(value,out _outColumn,out _outRow))
                    {
                        throw new ArgumentException(AthenaEngineResource.QR_IDM_SpecifyValidLog);
                    }

                    // If entered value is numeric then throw exception
                    if (int.TryParse(value,out _intLogColumn))
                    {
                        // A purely numeric entry such as "5" is refused even when the cell check
                        // passed, so only non-numeric text can be stored.
                        throw new ArgumentException(AthenaEngineResource.QR_IDM_SpecifyValidLog);
                    }
                }
                // Stored exactly as entered, without any case change.
                _logColumn = value;
                if (mdtAppDefaultsOptions.Rows.Count != 0)
                {
                    mdtAppDefaultsOptions.Rows[0][(AppDefaultsOptionsTableFields.LogColumnXL).ToString()] = _logColumn;
                }
            }
        }

        public string DefaultPathDDFile
        {
            get
            {
                if (mdtAppDefaultsOptions.Rows.Count != 0)
                {
                    // Reads the DefaultPathDDFile cell; with no rows the last value set on this
                    // instance is returned.
                    _defaultPathDDFile = mdtAppDefaultsOptions.Rows[0][(AppDefaultsOptionsTableFields.DefaultPathDDFile).ToString()].ToString();
                }
                return _defaultPathDDFile;
            }
            set
            {
                if (value == null)
                {
                    throw new ArgumentNullException("DefaultPathDDFile");
                }

                if (value.Length == 0)
                {
                    throw (new ArgumentException(Resource.AthenaEngineResource.IDM_InvalidValue + ": \"" + value + "\"", "DefaultPathDDFile"));
                }
                _defaultPathDDFile = value;

                if (mdtAppDefaultsOptions.Rows.Count != 0)
                {
                    // Same trailing-backslash and folder-creation steps as the other path setters,
                    // applied only when row 0 exists.
                    if (!_defaultPathDDFile.EndsWith(@"\"))
                    {
                        _defaultPathDDFile += @"\";
                    }

                    if (!System.IO.Directory.Exists(_defaultPathDDFile))
                    {
                        System.IO.Directory.CreateDirectory(_defaultPathDDFile);

                    }
                    mdtAppDefaultsOptions.Rows[0][(AppDefaultsOptionsTableFields.DefaultPathDDFile).ToString()] = _defaultPathDDFile;
                }
            }
        }

        public RunAsAppType LastRunAsAppType
        {
            get
            {
                // Blank cells are skipped as in UseFM, so an unfilled row keeps the cached enum
                // value.
                if (mdtAppDefaultsOptions.Rows.Count != 0
                    && mdtAppDefaultsOptions.Rows[0][(AppDefaultsOptionsTableFields.LastRunAsAppType).ToString()].ToString().Length > 0)
                {
                    // Any integer is cast to RunAsAppType without a membership check, so a number
                    // with no named member comes back as that raw enum value.
                    _lastRunAsAppType = (RunAsAppType)Convert.ToInt32(mdtAppDefaultsOptions.Rows[0][(AppDefaultsOptionsTableFields.LastRunAsAppType).ToString()]);
                }
                return _lastRunAsAppType;
            }
            set
            {
                _lastRunAsAppType = value;
                if (mdtAppDefaultsOptions.Rows.Count != 0)
                {
                    mdtAppDefaultsOptions.Rows[0][(AppDefaultsOptionsTableFields.LastRunAsAppType).ToString()] = _lastRunAsAppType;
                }
            }
        }

        public byte FileOpenMaxAttempt
        {
            get
            {
                // Blank cells are skipped, so an unfilled row keeps the default of 10.
                if (mdtAppDefaultsOptions.Rows.Count != 0
                    && mdtAppDefaultsOptions.Rows[0][(AppDefaultsOptionsTableFields.FileOpenMaxAttempt).ToString()].ToString().Length > 0)
                {
                    // Convert.ToByte throws OverflowException for values below 0 or above 255 and
                    // FormatException for non-numeric text; neither is caught here.
                    _fileOpenMaxAttempt = Convert.ToByte(mdtAppDefaultsOptions.Rows[0][(AppDefaultsOptionsTableFields.FileOpenMaxAttempt).ToString()]);
                }   
                return _fileOpenMaxAttempt;
            }
            set
            {
                _fileOpenMaxAttempt = value;
                if (mdtAppDefaultsOptions.Rows.Count != 0)
                {
                    mdtAppDefaultsOptions.Rows[0][(AppDefaultsOptionsTableFields.FileOpenMaxAttempt).ToString()] = _fileOpenMaxAttempt;
                }
            }
        }

        public int SizeX
        {
            get
            {
                // Int32.TryParse writes 0 into _sizeX when the text isn't a number, and the clamp
                // then lifts it to 814, e.g. "1024" gives 1024 while "500" and "" both give 814.
                if (mdtAppDefaultsOptions.Rows.Count != 0)
                    Int32.TryParse(mdtAppDefaultsOptions.Rows[0][(AppDefaultsOptionsTableFields.SizeX).ToString()].ToString(), out _sizeX);
                // X size cannnot be less than this
                if (_sizeX < 814)
                {
                    _sizeX = 814;
                }
                return _sizeX;
            }
            set
            {
                // The clamped value, not the raw one, is what reaches the cell, so the table never
                // stores a width under 814 through this setter.
                _sizeX = value;
                // X size cannnot be less than this
                if (_sizeX < 814)
                {
                    _sizeX = 814;
                }
                if (mdtAppDefaultsOptions.Rows.Count != 0)
                {
                    mdtAppDefaultsOptions.Rows[0][(AppDefaultsOptionsTableFields.SizeX).ToString()] = _sizeX;
                }
            }
        }

        public int SizeY
        {
            get
            {
                // Same parse as SizeX, but a height under 630 is returned as 630 without writing
                // it back, so _sizeY may still hold the smaller parsed number.
                if (mdtAppDefaultsOptions.Rows.Count != 0)
                    Int32.TryParse(mdtAppDefaultsOptions.Rows[0][(AppDefaultsOptionsTableFields.SizeY).ToString()].ToString(), out _sizeY);
                // Y size cannnot be less than this
                if (_sizeY < 630)
                {
                    return 630;
                }
                return _sizeY;
            }
            set
            {
                // Clamped before storing, so passing 400 stores 630.
                _sizeY = value;
                // Y size cannnot be less than this
                if (_sizeY < 630)
                {
                    _sizeY = 630;
                }

                if (mdtAppDefaultsOptions.Rows.Count != 0)
                {
                    mdtAppDefaultsOptions.Rows[0][(AppDefaultsOptionsTableFields.SizeY).ToString()] = _sizeY;
                }

            }
        }

        public int LocationX
        {
            get
            {
                // A non-numeric cell parses to 0, and a negative stored value such as -20 is
                // lifted to 0 and kept in the field.
                if (mdtAppDefaultsOptions.Rows.Count != 0)
                    Int32.TryParse(mdtAppDefaultsOptions.Rows[0][(AppDefaultsOptionsTableFields.LocationX).ToString()].ToString(), out _locationX);
                if (_locationX < 0)
                {
                    _locationX = 0;
                }
                return _locationX;
            }
            set
            {
                // Negatives are clamped before storing, so the cell holds 0 for any negative
                // input.
                _locationX = value;
                // X location cannnot be negative
                if (_locationX < 0)
                {
                    _locationX = 0;
                }

                if (mdtAppDefaultsOptions.Rows.Count != 0)
                {
                    mdtAppDefaultsOptions.Rows[0][(AppDefaultsOptionsTableFields.LocationX).ToString()] = _locationX;
                }
            }
        }

        public int LocationY
        {
            get
            {
                // Same parse and clamp as LocationX, applied to the vertical position.
                if (mdtAppDefaultsOptions.Rows.Count != 0)
                    Int32.TryParse(mdtAppDefaultsOptions.Rows[0][(AppDefaultsOptionsTableFields.LocationY).ToString()].ToString(), out _locationY);
                if (_locationY < 0)
                {
                    _locationY = 0;
                }
                return _locationY;
            }
            set
            {
                // Negatives are stored as 0, matching the getter's clamp.
                _locationY = value;
                // Y location cannnot be negative
                if (_locationY < 0)
                {
                    _locationY = 0;
                }

                if (mdtAppDefaultsOptions.Rows.Count != 0)
                {
                    mdtAppDefaultsOptions.Rows[0][(AppDefaultsOptionsTableFields.LocationY).ToString()] = _locationY;
                }
            }
        }

        public bool IsMaximized
        {
            get
            {
                // bool.TryParse sets the field to false for any unparsable text, including an
                // empty cell, so while a row exists the cached value never survives a bad read.
                if (mdtAppDefaultsOptions.Rows.Count != 0)
                    bool.TryParse(mdtAppDefaultsOptions.Rows[0][(AppDefaultsOptionsTableFields.IsMaximized).ToString()].ToString(), out _isMaximized);

                return _isMaximized;
            }
            set
            {
                // No clamping or validation; the flag goes straight into the field and the cell.
                _isMaximized = value;

                if (mdtAppDefaultsOptions.Rows.Count != 0)
                {
                    mdtAppDefaultsOptions.Rows[0][(AppDefaultsOptionsTableFields.IsMaximized).ToString()] = _isMaximized;
                }
            }
        }

        #endregion

        #region Methods

        /// <summary>
        /// Gets the language
        /// </summary>
        /// <param name="pstrLocale">Specifies the locale</param>
        /// <returns>Returns the application language</returns>
        public static ApplicationLanguage GetApplicationLanguage(string pstrLocale)
        {
            // Matching is exact and case-sensitive, so "fr-fr", a neutral "fr" or null falls to
            // the default and yields English.
            switch (pstrLocale)
            {
                //Added this to set the French language
                case "fr-FR":
                    {
                        return ApplicationLanguage.French;
                    }
                //Added this to set the German language
                case "de-DE":
                    {
                        return ApplicationLanguage.German;
                    }

                case "en-US":
                    {
                        return ApplicationLanguage.English;
                    }
                case "nl-NL":
                    {
                        return ApplicationLanguage.Dutch;
                    }
                case "es-ES":
                    {
                        return ApplicationLanguage.Spanish;
                    }
                // Any culture outside the five listed codes, e.g. "it-IT", maps to English.
                default:
                    {
                        return ApplicationLanguage.English;
                    }
            }// switch

        }// GetApplicationLanguage()

        /// <summary>
        /// Returns locale
        /// </summary>
        /// <param name="pApplicationLanguage">Specifies the application language</param>
        /// <returns>Locale</returns>
        public static string GetLocale(ApplicationLanguage pApplicationLanguage)
        {
            // Inverse of GetApplicationLanguage for the five mapped languages, so each code it
            // returns maps back to the same language.
            switch (pApplicationLanguage)
            {
                case ApplicationLanguage.English:
                    {
                        return "en-US";
                    }
                //Added this to set the French language
                case ApplicationLanguage.French:
                    {
                        return "fr-FR";
                    }

                //Added this to set the German language
                case ApplicationLanguage.German:
                    {
                        return "de-DE";
                    }
                case ApplicationLanguage.Dutch:
                    {
                        return "nl-NL";
                    }
                case ApplicationLanguage.Spanish:
                    {
                        return "es-ES";
                    }
                // Any other enum value is stored as "en-US", which reads back as English.
                default:
                    {
                        return "en-US";
                    }

            }
        }

        /// <summary>
        /// Validates the input sheet name and returns TRUE / FALSE
        /// </summary>
        /// <param name="pstrSheetName">Specifies the sheet name</param>
        /// <returns>TRUE / FALSE</returns>
        private static bool VaidateSheetName(string pstrSheetName)
        {
            // These are Excel's worksheet-name limits: at most 31 characters and none of ? * [ ] /
            // \ :, e.g. "Sales:East" fails while "Sales East" passes.
            bool _blnCheck = true;

            // Sheet name cannot be null or empty or longer than 31 chars
            if (string.IsNullOrEmpty(pstrSheetName) || pstrSheetName.Length > 31)
            {
                // A null or empty name fails here before the character scan, so the scan never
                // runs on a null string.
                _blnCheck = false;
            }
            else
            {
                char[] _specialChars = { '?', '*', '[', ']', '/', '\\', ':' };
                // check for special chars in sheet name
                for (int _index = 0; _index < _specialChars.Length; _index++)
                {
                    // Stops at the first forbidden character found; one match is enough to reject
                    // the name.
                    if (pstrSheetName.IndexOf(_specialChars[_index]) != -1)
                    {
                        _blnCheck = false;
                        break;
                    }
                }// for
            }
            return _blnCheck;
        }

        #endregion

        #region Private Variable Decelaration

        /// <summary>
        /// The shared settings table; table-backed properties read and write row 0 only, so any
        /// extra rows are ignored.
        /// </summary>
        private DataTable mdtAppDefaultsOptions;
        #endregion

        /// <summary>
        /// Static log4net logger named after this class, used by the getters that catch conversion
        /// errors and fall back to defaults.
        /// </summary>
        private static log4net.ILog log = log4net.LogManager.GetLogger(MethodInfo.GetCurrentMethod().DeclaringType);
        
    }//AppDefaultsOptions
}
