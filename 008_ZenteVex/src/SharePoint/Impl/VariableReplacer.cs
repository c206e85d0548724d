using System;
using System.Text.RegularExpressions;

using ZenteVex.Core;
using System;

namespace ZenteVex.SharePoint.Impl
{
	/// <summary>
	///  Utility for doing variable replacement.
	/// </summary>
	/// <example>
	/// <![CDATA[
	///  String theUrl = "http://server.example/[someVariable]";
	///  IKeyValuePairCollection values = new ...;
	///  
	///  VariableReplacer replacer = new VariableReplacer(values);
	///  String resultUrl = Regex.Replace(theUrl,"\\[([^]]+)\\]",new MatchEvaluator(replacer.ReplaceVariableValue));
	/// ]]>
	/// </example>
	/// <remarks>
	///  If there is a variable that is not in the bag of values, then it's
	///  left as-is.
	/// </remarks>
	public class VariableReplacer
	{
		private IKeyValuePairCollection values;

		public VariableReplacer(IKeyValuePairCollection theValues) { values = theValues; }

		public string ReplaceVariableValue(Match m) {
			string fromProperties = null;
			// Group 1 is the variable name, so the pattern must capture it there.
			string theOne = m.Groups[1].ToString();
			string theValue = (values == null) ? null : values.GetValue(theOne);

			if (theValue != null) {
				fromProperties = theValue;
			} else {
				// An unknown name is put back in brackets, as "[" + name + "]", so an unresolved
				// placeholder stays visible.
				fromProperties = "[" + theOne + "]";
			}

			return fromProperties;
		}
	}
}
