#region Using directives

using System;
using System.Collections.Specialized;
using System.Text.RegularExpressions;

#endregion

namespace ZenteVex.Util
{
	/// <summary>
	/// Auxiliary class to parse the command line parameters in the form
	/// </summary>
	public class WFArguments
	{

		// Holds the parameters lookup table:
		private StringDictionary Parameters;

		// Default constructor:
		public WFArguments(string[] Args)
		{
			// Keys in a StringDictionary ignore case. When a name is repeated, the first value
			// wins and later ones are dropped.
			Parameters = new StringDictionary();
			// Splits off a leading "-", "--" or "/" and the first "=" or ":", into at most three
			// parts. "-mode=fast" gives "", "mode", "fast"; "/verbose" gives "", "verbose"; a bare
			// word stays one part.
			Regex Spliter = new Regex(@"^-{1,2}|^/|=|:", 
				RegexOptions.IgnoreCase | RegexOptions.Compiled);
			// Strips one optional quote at each end, so 'a b' yields a b.
			Regex Remover = new Regex(@"^['""]?(.*?)['""]?$", 
				RegexOptions.IgnoreCase | RegexOptions.Compiled);

			string LastParam = null;
			string[] Result;

			foreach (string Str in Args)
			{
				Result = (LastParam != null && !Str.StartsWith("-") && !Str.StartsWith("/"))
					? new string[] { Str } : Spliter.Split(Str, 3);
				switch (Result.Length)
				{
					// Found a value (for the last parameter 
					// found (space separator))
					case 1:
						if (LastParam != null)
						{
							if (!Parameters.ContainsKey(LastParam))
							{
								Result[0] = Remover.Replace(Result[0], "$1");
								Parameters.Add(LastParam, Result[0]);
							}
							LastParam = null;
						}
						break;

						// Found just a parameter
					case 2:
						// The last parameter is still waiting. Flag it wit "true", this is like when we call it with /switch
						if (LastParam != null && !Parameters.ContainsKey(LastParam))
							Parameters.Add(LastParam, "true");
						LastParam = Result[1];
						break;

						// Parameter with value (separated by ':' or '='
					case 3:
						// The last parameter is still waiting. Flag it with 
						// "true", this is like when we call it with /switch
						if (LastParam != null && !Parameters.ContainsKey(LastParam))
							Parameters.Add(LastParam, "true");
						LastParam = Result[1];
						// remove possible enclosing characters (",')
						if (!Parameters.ContainsKey(LastParam))
						{
							Result[2] = Remover.Replace(Result[2], "$1"); 
							Parameters.Add(LastParam, Result[2]);
						}
						LastParam = null;
						break;
				}
			}
			// Flag the last parameter with "true", if it haves no value (like when we call it with /switch)
			if (LastParam != null && !Parameters.ContainsKey(LastParam))
				Parameters.Add(LastParam, "true");
		}

		// Retrieve a parameter value if it exists 
		public string this[string Param]
		{
			get
			{
				// A name never seen returns null.
				return(Parameters[Param]);
			}
		}
	}
}
