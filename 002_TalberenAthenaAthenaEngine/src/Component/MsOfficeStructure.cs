/*
 * Detects the installed Excel through COM automation and derives sheet limits, default file
 * extensions and file-dialog filter strings from its version. Construction starts Excel and reads
 * its language ID and version. It then either closes Excel at once or, when the live add-in
 * callback reports an add-in, leaves it running and lets a timer close it after 180000 ms (three
 * minutes). Every late-bound property read, property write and method call goes through an
 * InvokeMember wrapper; the wrappers share one culture field and retry on the busy and
 * regional-settings COM errors. The static handler EvtIsLiveAddInExists must be assigned before
 * construction for the timer path to be taken.
 */
using System;
using System.Globalization;
using System.Reflection;
using System.Resources;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Threading;
using System.Timers;
using log4net;
using Talberen.Athena.AthenaEngine.Resource;

namespace Talberen.Athena.AthenaEngine.Component
{
	public class MsOfficeStructure
	{
		private static readonly ILog log = LogManager.GetLogger(typeof(MsOfficeStructure));
		private static MsOfficeStructure mObjLogManagerInstance;
		private static readonly object padlock = new object();
		public delegate void IsLiveAddInExists(object sender, IsLiveAddInEventArgs e);
		/// <summary>
		/// Fallback version returned when the Excel object is null; otherwise it is overwritten
		/// with the Version that Excel reports. Its prefix decides in CloseExcelInstance whether
		/// the window handle is used.
		/// </summary>
		private string mstrVersion = "11";
		/// <summary>
		/// Version returned when creating Excel throws; "11" leads SetExcelBehavior to the older
		/// row and column limits.
		/// </summary>
		private string mstrNonExcelMachineVersion = "11";
		/// <summary>
		/// Late-bound Excel application object, alive from SetDefaults_XL until CloseExcelInstance
		/// releases it and sets it to null.
		/// </summary>
		private object mobjApp;
		private System.Timers.Timer _tmrTimerExcelAlive;
		/// <summary>
		/// Static, so one handler is shared by all instances; IsOfficeLiveAddinInstalled raises it.
		/// </summary>
		private static IsLiveAddInExists _evtIsLiveAddInExists;
		private long _rowCount;
		private long _columnCount;
		private string _filterString_XL;
		private string _filterString_XLTemplate;
		private string _filterString_DB;
		private string _version;
		private string _extension_XL;
		private string _extension_DB;

		/// <summary>
		/// Culture passed to every InvokeMember call. After a regional-settings error the wrappers
		/// replace it with a culture built from ExcelLanguageID, and the change lasts for all later
		/// calls on this instance.
		/// </summary>
		private CultureInfo objCultureInfo = new CultureInfo(CultureInfo.InstalledUICulture.Name);

		public System.Timers.Timer TmrTimerExcelAlive
		{
			get
			{
				return _tmrTimerExcelAlive;
			}
			set
			{
				_tmrTimerExcelAlive = value;
			}
		}

		public static IsLiveAddInExists EvtIsLiveAddInExists
		{
			get
			{
				return _evtIsLiveAddInExists;
			}
			set
			{
				_evtIsLiveAddInExists = value;
			}
		}

		/// <summary>
		/// Set to true only when Instance creates the shared object; constructing with new leaves
		/// it unchanged.
		/// </summary>
		public static bool IsMsOfficeInitialized
		{
			get;
			set;
		}

		public long RowCount
		{
			get
			{
				return _rowCount;
			}
			set
			{
				_rowCount = value;
			}
		}

		public long ColumnCount
		{
			get
			{
				return _columnCount;
			}
			set
			{
				_columnCount = value;
			}
		}

		public string FilterString_XL
		{
			get
			{
				return _filterString_XL;
			}
			set
			{
				_filterString_XL = value;
			}
		}

		public string FilterString_XLTemplate
		{
			get
			{
				return _filterString_XLTemplate;
			}
			set
			{
				_filterString_XLTemplate = value;
			}
		}

		public string FilterString_DB
		{
			get
			{
				return _filterString_DB;
			}
			set
			{
				_filterString_DB = value;
			}
		}

		public string Version
		{
			get
			{
				return _version;
			}
			set
			{
				_version = value;
			}
		}

		public string Extension_XL
		{
			get
			{
				return _extension_XL;
			}
			set
			{
				_extension_XL = value;
			}
		}

		public string Extension_DB
		{
			get
			{
				return _extension_DB;
			}
			set
			{
				_extension_DB = value;
			}
		}

		/// <summary>
		/// Starts at 1033 in SetDefaults_XL and is replaced by the value Excel reports; the
		/// wrappers use it to rebuild the culture after a regional-settings error.
		/// </summary>
		public int ExcelLanguageID
		{
			get;
			set;
		}

		public static MsOfficeStructure Instance
		{
			get
			{
                object @lock;
                // Same as a lock statement: the null check and the creation run under padlock, so
                // concurrent callers all get the one shared object.
                Monitor.Enter(@lock = padlock);
                MsOfficeStructure result;
				try
				{
					if (mObjLogManagerInstance == null)
					{
						mObjLogManagerInstance = new MsOfficeStructure();
						MsOfficeStructure.IsMsOfficeInitialized = true;
					}
					result = mObjLogManagerInstance;
				}
				finally
				{
                    Monitor.Exit(@lock);
				}
				return result;
			}
		}

		public MsOfficeStructure()
		{
			// The version must come from SetDefaults_XL first, because SetExcelBehavior derives
			// every limit and filter from it; when Excel is missing this is the fallback "11".
			string strVersion = SetDefaults_XL();
			SetExcelBehavior(strVersion);
		}

		/// <summary>
		/// Any version not starting with 12, 14, 15 or 16 gets the old limits, for example "9" or "11"
		/// gives 65536 rows and 256 columns, while "12.0" gives 1048576 rows and 16384 columns.
		/// </summary>
		public void SetExcelBehavior(string pstrVersion)
		{
			_version = pstrVersion;
			if (_version.StartsWith("12") || _version.StartsWith("14") || _version.StartsWith("15") || _version.StartsWith("16"))
			{
				_rowCount = 1048576L;
				_columnCount = 16384L;
				_extension_XL = "XLSX";
				_extension_DB = "ACCDB";
				// Filters are description and pattern pairs joined by pipes, in the form used by
				// file dialogs.
				_filterString_XL = "Excel Workbook (*.xlsx)| *.xlsx|Excel Macro-Enabled (*.xlsm)| *.xlsm|Excel 97-2003 (*.xls)| *.xls";
				_filterString_XLTemplate = "Excel Template (*.xltx)| *.xltx|Excel Macro-Enabled Template (*.xltm)| *.xltm|Excel 97-2003 Template(*.xlt)| *.xlt";
				_filterString_DB = "MSAccess 2007-13 (*.accdb, *.accde, *.accdr) | *.acc*|MSAccess 97-2003 (*.mdb) | *.mdb";
				return;
			}
			_rowCount = 65536L;
			_columnCount = 256L;
			_extension_XL = "XLS";
			_extension_DB = "MDB";
			_filterString_XL = "Microsoft Excel files (*.xls) | *.xls";
			_filterString_XLTemplate = "Microsoft Excel Template (*.xlt) | *.xlt";
			_filterString_DB = "Microsoft Access files (*.mdb) | *.mdb";
		}

		/// <summary>
		/// Reads a property with late binding and casts the result to T. A failure is logged, then
		/// retried when the exception carries the first busy code or its inner COM error carries
		/// the second busy code or the regional code. Before a regional retry the culture is
		/// rebuilt from ExcelLanguageID. Any other error is rethrown wrapped in a plain Exception.
		/// </summary>
		public T GetPropertyValue<T>(object pObject, string pstrPropName, object[] pParameters)
		{
			T reflectionInvokeReturn = default(T);
			bool retry;
			do
			{
				retry = false;
				try
				{
					reflectionInvokeReturn = (T)pObject.GetType().InvokeMember(pstrPropName, BindingFlags.GetProperty, null, pObject, pParameters, objCultureInfo);
				}
				catch (Exception ex)
				{
					log.Error("Error while fetching a MsOffice property:" + pstrPropName, ex);
					ExternalException excepException = ex as ExternalException;
					if (excepException != null && excepException.ErrorCode == -2147418111)
					{
						// Retry when the Excel says it is busy -2147418111 (0x8001010A)
						retry = true;
						// In a do-while, continue jumps to the while check, and since retry is
						// true the call is made again; the loop ends only on success or a rethrow.
						continue;
					}
					// InvokeMember wraps errors raised by the target in a
					// TargetInvocationException, so the COM error code is read from the inner
					// exception.
					if (ex.InnerException != null)
					{
						ExternalException excepExisting = (ExternalException)ex.InnerException;
						if (excepExisting.ErrorCode == -2146777998)
						{
							// Retry when the Excel says it is busy -2146777998 (0x800A01F2)
							retry = true;
							continue;
						}
						if (excepExisting.ErrorCode == -2147319784)
						{
							// Some excel macros have regional settings problem due to which we get -2147319784 (0x80028018)
							// We will use the same culture info for rest of the operations
							objCultureInfo = new CultureInfo(ExcelLanguageID);
							retry = true;
							continue;
						}
						else
						{
							throw new Exception(AthenaEngineResource.IDM_Error + excepExisting.ErrorCode + ": " + ex.InnerException.Message, ex.InnerException);
						}
					}
					else
					{
						// Keeps the original message, or an empty text when there is none, with
						// the original exception as the inner exception.
						if(ex.Message != null)
							throw new Exception(ex.Message, ex);
						else
							throw new Exception(string.Empty, ex);
					}
				}
			} while (retry);
			return reflectionInvokeReturn;
		}

		/// <summary>
		/// Same retry rules as GetPropertyValue, but invokes a method instead of reading a
		/// property; the rethrown message has no IDM_Error prefix.
		/// </summary>
		public T InvokeXLMethod<T>(object pObject, string pstrPropName, object[] pParameters)
		{
			T reflectionInvokeReturn = default(T);
			bool retry;
			do
			{
				retry = false;
				try
				{
					reflectionInvokeReturn = (T)pObject.GetType().InvokeMember(pstrPropName, BindingFlags.InvokeMethod, null, pObject, pParameters, objCultureInfo);
				}
				catch (Exception ex)
				{
					log.Error("Error while invoking a MsOffice property:" + pstrPropName, ex);
					ExternalException excepException = ex as ExternalException;
					if (excepException != null && excepException.ErrorCode == -2147418111)
					{
						// Retry when the Excel says it is busy -2147418111 (0x8001010A)
						retry = true;
						continue;
					}
					if (ex.InnerException != null)
					{
						ExternalException excepIn = ex.InnerException as ExternalException;
						if (excepIn.ErrorCode == -2146777998)
						{
							// Retry when the Excel says it is busy -2146777998 (0x800A01F2)
							retry = true;
							continue;
						}
						if (excepIn.ErrorCode == -2147319784)
						{
							// Some excel macros have regional settings problem due to which we get -2147319784 (0x80028018)
							// We will use the same culture info for rest of the operations
							objCultureInfo = new CultureInfo(ExcelLanguageID);
							retry = true;
							continue;
						}
						else
						{
							throw new Exception(excepIn.ErrorCode + ": " + ex.InnerException.Message, ex.InnerException);
						}
					}
					else
					{
						throw new Exception(ex.Message, ex);
					}
				}
			} while (retry);
			return reflectionInvokeReturn;
		}

		/// <summary>
		/// Quits Excel and releases the COM object. Errors are only logged, and the finally block
		/// sets mobjApp to null on every path.
		/// </summary>
		public void CloseExcelInstance()
		{
			int excelInstanceId = 0;
			try
			{
				if (!this.mstrVersion.StartsWith("9"))
				{
					// The handle is read before Quit so that PostMessage can target that window
					// afterwards; versions starting with "9" skip both the read and the message.
					excelInstanceId = GetPropertyValue<int>(this.mobjApp, "Hwnd", null);
				}
				InvokeXLMethod<object>(this.mobjApp, "Quit", null);
				if (!this.mstrVersion.StartsWith("9"))
				{
					PostMessage(excelInstanceId, 18, 0u, 0u);
					log.Info("Excel Instance closed.");
				}
				if (this.mobjApp != null)
				{
					Marshal.ReleaseComObject(this.mobjApp);
					log.Info("Excel.Application object released.");
				}
				this.mobjApp = null;
			}
			catch (Exception ex)
			{
				log.Error("Error in closing excel instance", ex);
			}
			finally
			{
				this.mobjApp = null;
			}
			// Collecting and then waiting for finalizers lets runtime wrappers that still
			// reference Excel be cleaned up after ReleaseComObject.
			GC.Collect();
			GC.WaitForPendingFinalizers();
		}

		/// <summary>
		/// Setter counterpart of GetPropertyValue with the same retry and culture rules; the
		/// property name is trimmed before the call.
		/// </summary>
		private void SetPropertyValue(object pObject, string pstrPropName, object[] pParameters)
		{
			bool retry;
			do
			{
				retry = false;
				try
				{
					pObject.GetType().InvokeMember(pstrPropName.Trim(), BindingFlags.SetProperty, null, pObject, pParameters, objCultureInfo);
				}
				catch (Exception ex)
				{
					log.Error("Error while setting a MsOffice property:" + pstrPropName, ex);
					ExternalException excepException = ex as ExternalException;
					if (excepException != null && excepException.ErrorCode == -2147418111)
					{
						// Retry when the Excel says it is busy -2147418111 (0x8001010A)
						retry = true;
						continue;
					}
					if (ex.InnerException != null)
					{
						ExternalException excepIn = ex.InnerException as ExternalException;

						if (excepIn.ErrorCode == -2146777998)
						{
							// Retry when the Excel says it is busy -2146777998 (0x800A01F2)
							retry = true;
							continue;
						}
						if (excepIn.ErrorCode == -2147319784)
						{
							// Some excel macros have regional settings problem due to which we get -2147319784 (0x80028018)
							// We will use the same culture info for rest of the operations
							objCultureInfo = new CultureInfo(ExcelLanguageID);
							retry = true;
							continue;
						}
						else
						{
							throw new Exception(AthenaEngineResource.IDM_Error + excepIn.ErrorCode + ": " + ex.InnerException.Message, ex.InnerException);
						}
					}
					else
					{
						throw new Exception(ex.Message, ex);
					}
				}
			} while (retry);
		}

		[DllImport("user32.dll", EntryPoint = "PostMessage")]
		private static extern bool PostMessage(int hWnd, int msg, uint wParam, uint lParam);

		[DllImport("user32.dll", SetLastError = true)]
		private static extern bool GetWindowThreadProcessId(IntPtr hWnd, out uint lpdwProcessId);

		/// <summary>
		/// Starts Excel through its ProgID to learn its language and version, then decides whether
		/// Excel closes now or later. Returns the version string that the constructor passes to
		/// SetExcelBehavior.
		/// </summary>
		private string SetDefaults_XL()
		{
			ExcelLanguageID = 1033;
			log.Info("Checking Microsoft Excel version...");
			Type objType;
			try
			{
				objType = Type.GetTypeFromProgID("Excel.Application");
				this.mobjApp = Activator.CreateInstance(objType);
			}
			catch
			{
				// Any failure to create the object returns the non-Excel default; the language ID
				// stays at 1033.
				log.Error("Excel NOT installed, so default version assumed for Excel: " + this.mstrNonExcelMachineVersion);
				return this.mstrNonExcelMachineVersion;
			}
			if (this.mobjApp == null)
			{
				log.Info("Excel object cannot be Initialized , so default version assumed for Excel: " + this.mstrVersion);
				return this.mstrVersion;
			}
			try
			{
				object languageSettings = GetPropertyValue<object>(this.mobjApp, "LanguageSettings", null);
				if (languageSettings != null)
				{
					object[] parameters = new object[]
					{
						2
					};
					log.Info("Getting the languageID for excel");
					ExcelLanguageID = GetPropertyValue<int>(languageSettings, "LanguageID", parameters);
					log.Info("Language ID : " + ExcelLanguageID.ToString());
				}
			}
			catch (Exception ex)
			{
				// A failure here is only logged; ExcelLanguageID keeps its default and the version
				// is still read.
				log.Error("Error during getting Excel language ID", ex);
			}
			log.Info("Reading Excel Version...");
			// This read is not inside a try, so a failure propagates out of the constructor.
			this.mstrVersion = GetPropertyValue<string>(this.mobjApp, "Version", null);
			log.Info(" >> Excel Version assumed, if Excel is not installed : " + this.mstrVersion + " \t (Note: 9 - Office 2000, 10 - Office XP, 11 - Office 2003 and 12 - Office 2007)");
			// When an add-in is reported, Excel stays open and the timer closes it later;
			// otherwise it is closed at once.
			if (IsOfficeLiveAddinInstalled())
			{
				SetTimerForExcelQuit();
			}
			else
			{
				CloseExcelInstance();
			}
			log.Info("Checking Microsoft Excel version finished - " + DateTime.Now.ToString("HH:mm:ss"));
			return this.mstrVersion;
		}

		/// <summary>
		/// Returns false when no handler is attached; a handler reports presence by setting
		/// LiveAddPresent on the arguments it receives.
		/// </summary>
		private static bool IsOfficeLiveAddinInstalled()
		{
			IsLiveAddInEventArgs e = new IsLiveAddInEventArgs();
			if (_evtIsLiveAddInExists != null)
			{
				_evtIsLiveAddInExists(null, e);
			}
			return e.LiveAddPresent;
		}

		private void SetTimerForExcelQuit()
		{
			_tmrTimerExcelAlive = new System.Timers.Timer();
			// Interval is in milliseconds, so 180000 ms is three minutes.
			_tmrTimerExcelAlive.Interval = 180000.0;
			_tmrTimerExcelAlive.Enabled = true;
			_tmrTimerExcelAlive.Elapsed += TmrTimerExcelAlive_Elapsed;
		}

		/// <summary>
		/// Disabling the timer after the close keeps the repeating timer from closing Excel again
		/// on later ticks.
		/// </summary>
		private void TmrTimerExcelAlive_Elapsed(object sender, ElapsedEventArgs e)
		{
			CloseExcelInstance();
			_tmrTimerExcelAlive.Enabled = false;
		}
	}
}
