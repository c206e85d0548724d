using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;

namespace Talberen.Athena.AthenaEngine.Component
{
	public class VersionProvider
	{
		/// <summary>
		/// STATIC: Assembly (File Version) from the build
		/// </summary>
		public static int GetExpectedClientVersionFromMSI(string pstrAppEdition)
		{
			String fileVersion = string.Empty;

			// Index 0 throws if the assembly has no file-version attribute; empty is the only case
			// handled.
			fileVersion = ((AssemblyFileVersionAttribute)Assembly.GetExecutingAssembly().GetCustomAttributes(typeof(AssemblyFileVersionAttribute), false)[0]).Version;

			if (!string.IsNullOrEmpty(fileVersion))
			{
				String[] versionSplit = fileVersion.Split('.');
				int major = Convert.ToInt32(versionSplit[0]); int minor = Convert.ToInt32(versionSplit[1]);
				// Fewer than three parts, or a build part shorter than two characters, throws.
				return Convert.ToInt32(major.ToString() + minor.ToString() + versionSplit[2].Substring(0, 2));
			}
			return 0;
		}

		/// <summary>
		/// STATIC: Display application version from MSI (example: 10.4 Update 3)
		/// </summary>
		public static string GetAppVersionFromMSI(string pstrAppEdition)
		{
		String strInformationalVersion = string.Empty;
			string strVersion = string.Empty;

			strInformationalVersion = ((AssemblyInformationalVersionAttribute) Assembly.GetExecutingAssembly().GetCustomAttributes(typeof(AssemblyInformationalVersionAttribute), false)[0]).InformationalVersion;

			if (!string.IsNullOrEmpty(strInformationalVersion))
			{
				String[] verSplit = strInformationalVersion.Split('.');
				strVersion = verSplit[0];
				int patch, minor;
				int.TryParse(verSplit[1], out minor);

				strVersion = strVersion + "." + minor;

				int.TryParse(verSplit[2].Substring(0, 2), out patch);

				if (patch > 0)
					strVersion = strVersion + " Update " + patch;

				int hotFix;
				// Needs a fourth part of at least two characters, or this throws.
				int.TryParse(verSplit[3].Substring(0, 2), out hotFix);

				if (hotFix > 0)
					strVersion = strVersion + " HotFix " + hotFix;
			}

			return strVersion;
		}

		/// <summary>
		/// STATIC: Get the file version as (Production.Update.HotFix) as required by the License server
		/// </summary>
		public static string GetAppVersionForLicenseSrvr()
		{
		String fileVersion = string.Empty;
			string strVersion = String.Empty;

			fileVersion = ((AssemblyFileVersionAttribute)Assembly.GetExecutingAssembly().GetCustomAttributes(typeof(AssemblyFileVersionAttribute), false)[0]).Version;

			if (!string.IsNullOrEmpty(fileVersion))
			{
				String[] versionSplit = fileVersion.Split('.');
				strVersion = String.Empty;
				strVersion = versionSplit[0];

				int patch, minor;

				int.TryParse(versionSplit[1], out minor);

				int.TryParse(versionSplit[2].Substring(0, 2), out patch);

				strVersion = strVersion + "." + minor + "." + patch;
			}

			return strVersion;
		}

		/// <summary>
		/// STATIC: Get the File version and returns Build Information number include 'Update' and 'HotFix' details
		/// </summary>
		/// <returns></returns>
		public static string GetBuildInformation()
		{
			string fileVersion = ((AssemblyFileVersionAttribute)Assembly.GetExecutingAssembly().GetCustomAttributes(typeof(AssemblyFileVersionAttribute), false)[0]).Version;
			string strbuildInformation = string.Empty;

			if (fileVersion.Length > 0)
			{
				string[] verSplit = fileVersion.Split('.');
				if (verSplit.Length > 2)
				{
					strbuildInformation = ((verSplit[2].Substring(2) + verSplit[3]));
				}
			}
			return strbuildInformation;
		}

		/// <summary>
		/// STATIC: Given length param, returns the length long app file version string for license validations
		/// length maybe 5 or 6 (optional - used for license validations)
		/// </summary>
		/// <param name="pLenght"></param>
		/// <returns></returns>
		public static string GetAssemblyFileVerison(int pLenght)
		{
			string strFileVersion = string.Empty;

			strFileVersion = ((AssemblyFileVersionAttribute)Assembly.GetExecutingAssembly().GetCustomAttributes(typeof(AssemblyFileVersionAttribute), false)[0]).Version;

			if (pLenght > 0 && strFileVersion.Length > pLenght)
			{
				strFileVersion = strFileVersion.Substring(0, pLenght);
			}
			return strFileVersion;
		}
	}
}
