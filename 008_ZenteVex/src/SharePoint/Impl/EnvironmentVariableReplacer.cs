using System;
using System.Text.RegularExpressions;

using ZenteVex.Core;

namespace ZenteVex.SharePoint.Impl
{
	/// <summary>
	///  Environment variable replacer.
	/// </summary>
	/// <example>
	/// <![CDATA[
	///  // Do environment variable replacement.
	///  EnvironmentVariableReplacer replacer = new EnvironmentVariableReplacer();
	///  String replaced = Regex.Replace(theAttachmentsLocation,"\\{%([^}]+)%\\}",new MatchEvaluator(replacer.ReplaceVariableValue));
	/// ]]>
	/// </example>
	public class EnvironmentVariableReplacer
	{
		public EnvironmentVariableReplacer() { }

		public string ReplaceVariableValue(Match m) {
			String environment_variable = m.Groups[1].ToString();
			// trim any leading or trailing whitespace
			environment_variable = environment_variable.Trim();

			String theReturn = Environment.GetEnvironmentVariable(environment_variable);
			// incase environment var not found, keep it as is
			if (theReturn == null) {
				// Group 0 is the whole match, so the original text is kept when the variable is
				// not set.
				theReturn = m.Groups[0].ToString();
			}

			return theReturn;
		}
	}
}
