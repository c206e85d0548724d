/*
 * Decides whether a semicolon-separated connection string asks for Windows authentication.
 * IsWindowsAuthentication parses the string into a hashtable of trimmed, lowercased keys, then
 * checks trusted_connection. It checks integrated security only when trusted_connection is absent.
 */
using System;

namespace RaltaFen.DataAccessLayer
{
	internal sealed class WFUtility
	{
		public static bool IsWindowsAuthentication(string pstrConnectionString)
		{
			bool rblnIsWindowsAuthentication = false;
			
			//Get all connection parameters as key value pair
			System.Collections.Hashtable connectionParameters = GetConnectionParameters(pstrConnectionString);
			
			if( connectionParameters.Contains("trusted_connection") )
			{
				// Values are compared case-insensitively, so "Yes" or "TRUE" count; any other
				// value, such as "false", returns false without checking integrated security.
				if( ((string)connectionParameters["trusted_connection"]).ToLower() == "true" || ((string)connectionParameters["trusted_connection"]).ToLower() == "yes" )
				{
					rblnIsWindowsAuthentication = true;
				}
			}
			else if( connectionParameters.Contains("integrated security") && Array.IndexOf(new string[] { "sspi", "true", "yes" }, ((string)connectionParameters["integrated security"]).ToLower()) != -1 )
			{
				rblnIsWindowsAuthentication = true;
			}
			
			return rblnIsWindowsAuthentication;
		}

		private static System.Collections.Hashtable GetConnectionParameters(string pstrConnectionString)
		{
			System.Collections.Hashtable connectionParameters = new System.Collections.Hashtable();

			string[] tokens = pstrConnectionString.Split(new char[] {';'});

			foreach( string tok in tokens )
			{
				string[] keyValues = tok.Split(new char[] {'='});
				// Tokens without '=' are skipped, and a repeated key keeps its last value. A value
				// containing '=' keeps only the text before its second '=', so "Password=a=b"
				// stores "a".
				if( keyValues.Length < 2 )
				{
					continue;
				}
				//Add keys as lowercase
				connectionParameters[keyValues[0].Trim().ToLower()] = keyValues[1].Trim();
			}
			return connectionParameters;
		}
	}
}
