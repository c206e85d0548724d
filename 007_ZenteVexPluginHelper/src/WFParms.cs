using System;
using System.Collections.Generic;
using System.Collections;
using System.Text.RegularExpressions;
using System.Resources;
using System.Reflection;

namespace ZenteVex.PluginHelper
{
	public class WFParms
	{
		private Hashtable _parms;

		#region Constructor
		/// <summary>
		///		Constructor
		/// </summary>
		public WFParms()
		{
			_parms = new Hashtable();
		}

		/// <summary>
		///		Constructor
		/// </summary>
		public WFParms(WFParms o)
		{
			_parms = (Hashtable)o._parms.Clone();
		}
		#endregion 

		#region Public Helper Methods
		#region Split Quoted
		private static ResourceManager rm = new ResourceManager("ZenteVex.PluginHelper.PluginHelper", Assembly.GetExecutingAssembly());

		/// <summary>
		///  Split a string at all unquoted commas.
		/// </summary>
		/// <param name="theText">The string to split.</param>
		private string[] SplitQuoted(string theText)
		{
			return SplitQuoted(theText,",","\"\"");
		}

		/// <summary>
		/// Split a string at all unquoted the given seperator (e.g ,'\t'..etc)
		/// </summary>
		/// <param name="theText">The string to split.</param>
		/// <param name="theSeparator">The character separator</param>
		private string[] SplitQuoted(string theText, string theSeparator)
		{
			return SplitQuoted(theText, theSeparator, "\"\"");
		}
		/// <summary>
		/// Split a string at all unquoted the given seperator (e.g ,'\t'..etc) using the 
		/// specified quote character
		/// </summary>
		/// <param name="theText">The string to split.</param>
		/// <param name="theSeparator">The character separator</param>
		/// <param name="theQuotes">The character quotes (e.g '""'</param>
		private string[] SplitQuoted(string theText, string theSeparator, string theQuotes)
		{
			ArrayList items = new ArrayList();

			// Only the first and last characters of theQuotes are used, so "\"\"" means a double
			// quote opens and closes an item.
			string firstQuote = theQuotes.Substring(0, 1);
			string lastQuote = theQuotes.Substring(theQuotes.Length-1, 1);
			
			// Group 2 is the text inside a quoted item and group 3 an unquoted run up to the
			// separator; surrounding whitespace is dropped. For a, "b c" this yields "a" and "b
			// c". The separator goes into a character class unescaped, and empty items between two
			// separators produce no match.
			Regex reg = new Regex(@"\s*(" + Regex.Escape(firstQuote) + @"([^" + Regex.Escape(lastQuote) + @"]*)"
								+ Regex.Escape(lastQuote) + @"|([^" + theSeparator + "]+))\\s*"
								);// for finding items between commas and ignoring quoted items

			foreach(Match match in reg.Matches(theText))
			{
				// An empty unquoted group means the quoted branch matched, so the text without
				// quotes is used; a quoted empty string gives an empty item.
				string s = match.Groups[3].Value;
				// if it is a quoted string, use value without quotes, otherwise use item as is
				if (s == null || s.Length == 0)
					items.Add(match.Groups[2].Value);
				else
					items.Add(s);
			}

			return (string[])items.ToArray(typeof(string));
		}
		#endregion 

		/// <summary>
		/// Parse the specified command args. Much like the built-in parameter parser except that it
		/// supports spaces in the arguments using quoting.
		/// </summary>
		private Hashtable ParseArguments(string theArguments)
		{
			string[] parms = SplitQuoted(theArguments);
			Hashtable parmsTable = new Hashtable();
			int noPairedParms = parms.Length;
			int i;
			for (i = 0; i < noPairedParms; ++i)
			{
				string parm = parms[i];
				if (parm.StartsWith("\""))
				{
					parm = parm.Substring(1);
				}
				if (parm.EndsWith("\""))
				{
					parm = parm.Substring(0, parm.Length-1);
				}
				int parmPos = parm.IndexOf("=");
				if (parmPos != -1)
				{
					// Keys are lower-cased and split at the first equals sign, so "a=b=c" stores
					// "b=c" under "a"; a later duplicate key overwrites the earlier one.
					parmsTable[parm.Substring(0,parmPos).ToLower()] = parm.Substring(parmPos+1);
				}
				else
				{
					// Any item without an equals sign fails the whole parse.
					string s = String.Format(rm.GetString("PluginHelper.WFParms.InvalidArgument"), parms[i]);
					throw new Exception(s);
				}
			}
			return parmsTable;
		}
		#endregion 

		#region Parser Methods
		/// <summary>
		/// Adds name=value items to the stored parameters. Keys keep their case, and the first
		/// value for a key wins because existing keys are skipped.
		/// </summary>
		public void parse(string parms, bool valRequired)
		{
			if (parms == null || parms.Length == 0)
				return;

			string [] ps = SplitQuoted(parms);
			
			foreach (string parm in ps )
			{
				string p = parm;

				p = p.Trim();
				int pos = p.IndexOf("=");
				if (pos != -1)
				{
					if (!_parms.Contains(p.Substring(0,pos).Trim()))
						_parms.Add(p.Substring(0, pos).Trim(), p.Substring(pos+1).Trim());
				}
				else
				{

					// When valRequired is set, a bare name throws, and the message shows the whole
					// input string; otherwise the name is stored with a null value.
					if (valRequired)
					{
						String s = String.Format(rm.GetString("PluginHelper.WFParms.MissingParameter"), parms);
						throw new Exception(s);
					}
					else
					{
						if (!_parms.Contains(p))
							_parms.Add(p, null);
					}
				}
			}
		}

		/// <summary>
		/// Returns one two-element array per item, in input order and with duplicates kept; a bare
		/// name gets an empty value. Null or empty input returns null, not an empty list.
		/// </summary>
		public ArrayList makeParmArray(string parms)
		{
			if (parms == null || parms.Length == 0)
				return null;

			ArrayList parmsArray = new ArrayList();
			
			string [] ps = SplitQuoted(parms);
			
			foreach (string parm in ps )
			{
				string p = parm;
				p = p.Trim();
				int pos = p.IndexOf("=");
				string[] keyValuePairArray = new string[2];
				if (pos != -1)
				{
					keyValuePairArray[0]= p.Substring(0, pos).Trim();
					keyValuePairArray[1]= p.Substring(pos+1).Trim();
				}
				else
				{
					keyValuePairArray[0]= p;
					keyValuePairArray[1]= "";
				}
				parmsArray.Add(keyValuePairArray);
			}
			return parmsArray;
		}

		/// <summary>
		/// Returns null for an unknown key and for a name stored without a value; keys match
		/// case-sensitively.
		/// </summary>
		public string getParm(String key) {  return _parms[key] as string ; }

		/// <summary>
		/// Only return the name of the parameter keys.  The value is not stored as a string
		/// </summary>
		public string [] getKeys() 
		{ 	
			string [] strArray = new string[_parms.Count];
			int i = 0;
			foreach (String s in _parms.Keys)
			{
				strArray[i++] = s;
			}
			return strArray;
		}

		public void Remove(String theKey) { _parms.Remove(theKey); }
		#endregion 
	}
}
