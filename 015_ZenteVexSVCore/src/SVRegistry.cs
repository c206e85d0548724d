/*
 * Reads string and integer values from the local machine registry through direct advapi32 calls.
 * The constructor reads CurrentVersion under SOFTWARE\ZenteVex, opens the subkey named by that
 * value and keeps its handle. RegistryString and RegistryInt then query values from that one key.
 * Each key open tries the 64-bit registry view first and falls back to the 32-bit view. A handle
 * of 0 means nothing was opened, and a read through it yields an empty string rather than null.
 */
using System;
using System.Text;
using System.Runtime.InteropServices;

namespace ZenteVex.SVCore
{
	/// <summary>
	/// Registry Settings
	/// </summary>
	public class SVRegistry
	{
		// These values are defined in WINERROR.H
		private const int Success = 0;		
		private const int FileNotFound = 2;		
		private const int AccessDenied = 5;		
		private const int InvalidParameter = 87;		
		private const int MoreData = 234;		
		private const int NoMoreEntries = 259;		
		private const int MarkedForDeletion = 1018;
		
		// Max length of the registry key buffer.
		private const int BufferMaxLength = 1024;
		
		/// <summary>
		/// Handle of the versioned key opened by the constructor. It stays 0 when CurrentVersion is
		/// missing or empty or the key cannot be opened, and then every later read returns an empty
		/// string.
		/// </summary>
		private int registryKeyHandle;

		/// <summary>
		/// Open Registry Key
		/// </summary>		
		[DllImport("advapi32.dll", CharSet=CharSet.Unicode, SetLastError=true)]
		public static extern int RegOpenKeyExW(nuint hKey, string subKey, uint options, int sam, out nuint phkResult);
		
		/// <summary>
		/// Query Registry Key
		/// </summary>
		[DllImport("advapi32.dll")]
		public static extern Int32 RegQueryValueEx(
			Int32 hKey,
			string lpValueName,
			Int32 lpReserved,
			ref uint lpType,
			System.Text.StringBuilder lpData,
			ref uint lpcbData);

		// Constants pulled from include file WINREG.H
		const uint HKEY_CURRENT_USER = 0x80000001;
		const uint HKEY_LOCAL_MACHINE = 0x80000002;

		// Constants pulled from include file WINNT.H
		const int KEY_QUERY_VALUE		= 0x0001;
		const int KEY_SET_VALUE			= 0x0002;
		const int KEY_CREATE_SUB_KEY	= 0x0004;
		const int KEY_ENUMERATE_SUB_KEYS = 0x0008;
		const int KEY_READ				= 131097;
		const int KEY_WOW64_64KEY		= 0x0100;
		const int KEY_WOW64_32KEY		= 0x0200;

		public SVRegistry()
		{
			string regKeyPath;

			regKeyPath = "SOFTWARE\\ZenteVex";
			string regValue;
			// Values are read from the subkey named by CurrentVersion, for example
			// SOFTWARE\ZenteVex\<version>.
			regValue = GetRegistryValue(HKEY_LOCAL_MACHINE, regKeyPath, "CurrentVersion");
			if (regValue != null && regValue.Length > 0)
			{
				regKeyPath += "\\" + regValue;
				registryKeyHandle = GetRegistryKeyHandle(HKEY_LOCAL_MACHINE, regKeyPath);
			}
		}


		/// <summary>
		/// Parses the text as a 32-bit integer. Default is returned when the value is missing or
		/// empty, or when conversion throws, for example for "12a" or a number beyond int range.
		/// </summary>
		public int RegistryInt(string Key, int Default)
		{
			int result = Default;
			string strValue = RegistryString(Key);
			if (!string.IsNullOrEmpty(strValue))
			{
				try
				{
					result = Convert.ToInt32(strValue);
				}
				catch
				{
				}
			}
			return result;
		}

		public string RegistryString(string ValueName)
		{			
			return GetRegistryValue(registryKeyHandle, ValueName);
		}

		/// <summary>
		/// A zero handle skips the query entirely, so the empty 1024-capacity buffer is turned into
		/// an empty string.
		/// </summary>
		private string GetRegistryValue(int RegistryKeyHandle, string ValueName)
		{
			StringBuilder regValue = new StringBuilder(BufferMaxLength);
			if (RegistryKeyHandle.Equals(0) == false)
			{			
				uint lpType = 0;
				uint lpcbData = BufferMaxLength;
				RegQueryValueEx(RegistryKeyHandle, ValueName, 0, ref lpType, regValue, ref lpcbData);
			}
			return regValue.ToString();
		}

		private string GetRegistryValue(nuint hiveKey, string regKeyPath, string ValueName)
		{
			int keyHandle = GetRegistryKeyHandle(hiveKey, regKeyPath);
			
			return GetRegistryValue(keyHandle, ValueName);
		}

		/// <summary>
		/// Returns 0 for an empty path or when neither registry view opens the key. Otherwise it
		/// returns the native handle narrowed to int.
		/// </summary>
		private int GetRegistryKeyHandle(nuint hiveKey, string regKeyPath)
		{
			if (string.IsNullOrEmpty(regKeyPath))
			{
        return 0;
			}

      nuint outKey;
			int result = RegOpenKeyExW(hiveKey, regKeyPath,
				0, KEY_READ | KEY_WOW64_64KEY, out outKey);
			
			// If unable to open with the 64-bit flags, then retry with the 32-bit (wow6432) lookup.
			if (result != 0)
			{
        result = RegOpenKeyExW(hiveKey, regKeyPath,
      	  0, KEY_READ | KEY_WOW64_32KEY, out outKey);
			}

			if (result != 0)
			{
				return 0;
			}
			return (int)(uint)(UIntPtr)outKey;
		}
	}
}
