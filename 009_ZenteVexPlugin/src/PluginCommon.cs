using System;
using System.Text;
using System.Collections;
using System.Collections.Generic;
using System.Xml;
using System.Xml.Schema;
using System.Security;
using System.Security.Principal;
using System.Security.Permissions;
using System.Diagnostics;
using System.Web;
using System.Web.Services;
using System.Reflection;
using System.Reflection.Emit;
using System.IO;
using System.Text.RegularExpressions;
using System.Resources;
using Microsoft.SharePoint;
using Microsoft.SharePoint.WebControls;
using Microsoft.SharePoint.Administration;

using ZenteVex.SVCore;
using ZenteVex.WorkFlow;
using ZenteVex.WorkFlow.Eval;

namespace ZenteVex.Plugin
{
	/// <summary>
	/// Plugin - A generic base class for plug-ins
	/// </summary>
	public class PluginCommon
		: WFPluginActionBase
	{
		private static SVLogger logger = SVLogManager.GetLogger(MethodInfo.GetCurrentMethod().DeclaringType.ToString());
		private static SVLogger trace_logger = SVLogManager.GetLogger("Trace." + MethodInfo.GetCurrentMethod().DeclaringType.ToString());
		private static SVLogger timer_logger = SVLogManager.GetLogger("Timer." + MethodInfo.GetCurrentMethod().DeclaringType.ToString());

		/// <summary>
		/// The resource manager.
		/// </summary>
		private static ResourceManager rm
		  = new ResourceManager ("ZenteVex.Plugin.DalsaLin"
		  , Assembly.GetExecutingAssembly ());

		/// <summary>The XML.</summary>
		private string xml;

		/// <summary>
		/// Initializes a new instance of the PluginCommon class.
		/// </summary>
		public PluginCommon ()
		  : base ()
		{ }

		/// <summary>
		/// Initializes a new instance of the PluginCommon class.
		/// </summary>
		/// <param name="theHostName">The host name.</param>
		/// <param name="theRelativeUrl">The relative URL.</param>
		/// <param name="theListId">The list id.</param>
		/// <param name="theItemId">The item id.</param>
		/// <param name="theProcessId">The process id.</param>
		/// <param name="theAssignmentId">The assignment id.</param>
		public PluginCommon (
		    string theHostName,
		    string theRelativeUrl,
		    string theListId,
		    int theItemId,
		    long theProcessId,
		    long theAssignmentId)
		  : base()
		{
			hostName = theHostName;
			relativeURL = theRelativeUrl;
			listId = theListId;
			itemId = theItemId;
			processId = theProcessId;
			assignmentId = theAssignmentId;
		}

		/// <summary>The form XML.</summary>
		private string formXml = null;

		/// <summary>
		/// Gets or sets the form XML.
		/// </summary>
		public string FormXml 
		{
			get { return formXml; }
			set { formXml = value; }
		}

		/// <summary>
		/// Attempts to remove square brackets from a specified column name.
		/// </summary>
		/// <param name="theColumn">The column.</param>
		/// <returns>A column name without any surrounding square brackets if 
		/// it originally contained some.</returns>
		protected string StripBrackets (string theColumn)
		{
			trace_logger.Entering();
			theColumn = theColumn.Trim ();
			if (theColumn.StartsWith ("["))
				theColumn = theColumn.Substring (1);
			if (theColumn.EndsWith ("]"))
				theColumn = theColumn.Substring (0, theColumn.Length - 1);
			trace_logger.Exiting();
			return theColumn;
		}

		/// <summary>
		/// Validates the presence of a required argument.
		/// </summary>
		/// <param name="theArgumentsHashtable">The arguments hashtable.</param>
		/// <param name="theArgument">The argument.</param>
		protected void ValidateRequiredArgument (Hashtable theArgumentsHashtable,
		  string theArgument)
		{
			if (theArgumentsHashtable[theArgument] == null
			  || ((string)theArgumentsHashtable[theArgument]).Length == 0)
				throw new Exception (
				  String.Format (rm.GetString ("Plugin.PluginCommon.ArgumentRequired")
				  , theArgument));
		}

		/// <summary>The use at sign.</summary>
		private bool useAtSign;

		/// <summary>Whether or not to escape SQL strings.</summary>
		private bool escapeSql;

		/// <summary>Whether or not to escape XML strings.</summary>
		private bool escapeXml;

		/// <summary>
		/// Returns a SQL whose single quotes are doubled up, or an XML value whose
		/// markup characters are escaped.
		/// </summary>
		/// <param name="theValue">The SQL or XML value.</param>
		/// <returns>A SQL value with all single quotes replaced with  two single
		/// quotes, or an XML value with its markup characters escaped.</returns>
		private string EscapeSql (string theValue)
		{
			if (escapeSql)
				theValue = theValue.Replace ("'", "''");
			if (escapeXml)
				theValue = SecurityElement.Escape (theValue);
			return theValue;
		}

		/// <summary>
		/// Replaces the format function. Executed on each match.
		/// </summary>
		/// <param name="m">The regular expression matches.</param>
		/// <returns>The replacing string.</returns>
		protected string ReplaceFormatFunction (Match m)
		{
			trace_logger.Entering();
			string theReturn = null;

			string theFormat = m.Groups[1].ToString ();
			string theField = m.Groups[2].ToString ();
			if (logger.IsDebugEnabled)
			{
				logger.Debug("Format: {0}", new object[]{theFormat});
				logger.Debug("Field: {0}", new object[]{theField});
			}
			if (theField.StartsWith ("["))
				theField = theField.Substring (1);
			if (theField.EndsWith ("]"))
				theField = theField.Substring (0, theField.Length - 1);

			try
			{
				SVCoreUtility.RunWithElevatedPrivileges
					(delegate()
					{
						using (SiteWebPair pair = SVCoreUtility.GetSiteWebPair
						(hostName + relativeURL))
						{
							SPSite site = pair.Site;
							SPWeb web = pair.Web;
							SPList list = web.Lists[new Guid(listId)];
							SPListItem li = list.GetItemById(itemId);

							logger.Info("About to get the field value from the list item.");
							object field = li[theField];
							logger.Info("Got the field value from the list item.");
							if (field != null)
							{
								logger.Info("BRANCH: Value was non-null.");
								if (logger.IsDebugEnabled)
									logger.Debug("Object value: {0}", new object[]{field});
								theReturn = String.Format ("{0:" + theFormat + "}"
									, field);
							}
							else
							{
								logger.Info("BRANCH: Value was null.");
								theReturn = m.Groups[0].ToString ();
							}
						}
					});
			}
			catch (Exception e)
			{
			    logger.Warn("Exception thrown (continuing): {0}",
			      new object[]{e.ToString()});
				theReturn = m.Groups[0].ToString ();
			}

			if (logger.IsDebugEnabled)
				logger.Debug("Return: {0}", new object[]{theReturn});
			trace_logger.Exiting();
			return theReturn;
		}

		/// <summary>
		/// Replaces the RegExp.Extract function. Executed on each match.
		/// </summary>
		/// <param name="m">The regular expression matches.</param>
		/// <returns>The replacing string.</returns>
		protected string ReplaceRegExpExtractFunction (Match m)
		{
			trace_logger.Entering();
			string theReturn = null;

			string theExpression = m.Groups[1].ToString ();
			string theField = m.Groups[2].ToString ();
			if (logger.IsDebugEnabled)
			{
				logger.Debug("Expression: {0}", new object[]{theExpression});
				logger.Debug("Field: {0}", new object[]{theField});
			}
			if (theField.StartsWith ("["))
				theField = theField.Substring (1);
			if (theField.EndsWith ("]"))
				theField = theField.Substring (0, theField.Length - 1);

			try
			{
				SVCoreUtility.RunWithElevatedPrivileges
					(delegate()
					{
						using (SiteWebPair pair = SVCoreUtility.GetSiteWebPair
						(hostName + relativeURL))
						{
							SPSite site = pair.Site;
							SPWeb web = pair.Web;
							SPList list = web.Lists[new Guid(listId)];
							SPListItem li = list.GetItemById(itemId);

							logger.Info("About to get the field value from the list item.");
							object field = li[theField];
							logger.Info("Got the field value from the list item.");
							if (field != null)
							{
								logger.Info("Value was non-null.");
								string val = field.ToString ();
								if (logger.IsDebugEnabled)
									logger.Debug("Value: {0}", new object[]{val});

								logger.Info("About to do the regular expression match.");
								Match m2 = Regex.Match (val, theExpression);
								if (m2.Success)
								{
									logger.Info("Match was successful.");
									if (m2.Groups.Count > 1)
										theReturn = m2.Groups[1].ToString ();
								}
							}
						}
					});
			}
			catch (Exception e)
			{
			    logger.Warn("Exception thrown (continuing): {0}",
			      new object[]{e.ToString()});
			}

			if (theReturn == null)
				theReturn = "";
			if (logger.IsDebugEnabled)
				logger.Debug("Return: {0}", new object[]{theReturn});
			trace_logger.Exiting();
			return theReturn;
		}

		/// <summary>
		/// Replaces the environment variable. Executed on each match.
		/// </summary>
		/// <param name="m">The regular expression matches.</param>
		/// <returns>The replacing string.</returns>
		private string ReplaceEnvironmentVariable (Match m)
		{
			trace_logger.Entering();
			string envKey = m.Groups[1].ToString ();
			envKey=envKey.Trim();

			string osRev = Environment.GetEnvironmentVariable (envKey);
			if (osRev == null)
			  osRev = "";
			else
				osRev = EscapeSql (osRev);
			trace_logger.Exiting();
			return osRev;
		}

		// Replace configuration variables. Executed on each match.
		/// <summary>
		/// Replaces the config value.
		/// </summary>
		/// <param name="m">The regular expression matches.</param>
		/// <returns>The replacing string.</returns>
		private string ReplaceConfigValue (Match m)
		{
			trace_logger.Entering();
			string envKey = m.Groups[1].ToString ();
			envKey = envKey.Trim();

			IGlobalConfiguration globalConfig =
			  GlobalConfigurationFactory.GetInstance ()
			    .GetGlobalConfiguration ();

			string osRev = globalConfig.GetValue (envKey);
			if (osRev == null)
			  osRev = "";
			else
				osRev = EscapeSql (osRev);
			trace_logger.Exiting();
			return osRev;
		}

		// Replace Xml variables. Executed on each match.
		/// <summary>
		/// Replaces the XML value. Executed on each match.
		/// </summary>
		/// <param name="m">The regular expression matches.</param>
		/// <returns>The replacing string.</returns>
		private string ReplaceXmlValue (Match m)
		{
			trace_logger.Entering();
			string colName = m.Groups[1].ToString ();

			string prefix = "";
			bool ok = true;
			if (useAtSign)
			{
				if (m.Groups[0].ToString ().Substring (0, 1) != "@")
				{
					ok = false;
					if (m.Groups[0].ToString ().Substring (0, 1) != "[")
						prefix = m.Groups[0].ToString ().Substring (0, 1);
				}
			}
			else
			{
				if (m.Groups[0].ToString ().Substring (0, 1) != "[")
					prefix = m.Groups[0].ToString ().Substring (0, 1);
			}

			string result = "";
			if (ok)
			{
				try
				{
					StringWriter s = new StringWriter ();
					bool comma = false;

					XmlDocument doc = new XmlDocument();
					doc.XmlResolver = null;
					doc.LoadXml(xml);

					XmlNamespaceManager nsmgr = LoadXmlNamespace(doc);
				    XmlNodeList nodes = doc.SelectNodes(colName, nsmgr);
					foreach (XmlNode node in nodes)
					{
						if (comma)
							s.Write(",");

						if (node.NodeType == XmlNodeType.Attribute)
						    s.Write(node.Value);
						else
                            s.Write(node.InnerText);

						comma = true;
					}
					s.Close();
					result = s.ToString ();
				}
				catch (Exception e)
				{
				    logger.Warn("Exception thrown (continuing): {0}",
				      new object[]{e.ToString()});
					result = "[" + colName + "]";
				}
			}
			else
			{
				result = "[" + colName + "]";
			}

			result = prefix + EscapeSql (result);
			if (logger.IsDebugEnabled)
  			    logger.Debug("Return: {0}", new object[]{result});
			trace_logger.Exiting();
			return result;
		}

		// Strips the SharePoint type field ID value
		/// <summary>
		/// Strips the ID.
		/// </summary>
		/// <param name="theName">The name.</param>
		/// <returns>The value without an ID.</returns>
		private string StripId (string theName)
		{
			Match m = Regex.Match(theName, @"\d+;#");
			if (m.Success && m.Index == 0)
			{
				int delim = theName.IndexOf(";#");
				theName = theName.Substring(delim+2);
			}
			return theName;
		}

		/// <summary>
		/// Modifies the SharePoint column value.
		/// </summary>
		/// <param name="theValue">The value.</param>
		/// <returns>The value.</returns>
		protected virtual string ModifySharePointColumnValue (string theValue)
		{
			return StripId (theValue);
		}

		/// <summary>
		/// Replaces the SharePoint column value. Executed on each match.
		/// </summary>
		/// <param name="m">The regular expression matches.</param>
		/// <returns>The replacing string.</returns>
		private string ReplaceSharePointColumnValue (Match m)
		{
			trace_logger.Entering();
			string theColumnName = m.Groups[1].ToString ();

			string prefix = "";
			bool ok = true;
			if (useAtSign)
			{
				if (m.Groups[0].ToString ().Substring (0, 1) != "@")
				{
					ok = false;
					if (m.Groups[0].ToString ().Substring (0, 1) != "[")
						prefix = m.Groups[0].ToString ().Substring (0, 1);
				}
			}
			else
			{
				if (m.Groups[0].ToString ().Substring (0, 1) != "[")
					prefix = m.Groups[0].ToString ().Substring (0, 1);
			}

			string theReturn = "";
			if (ok)
			{
				try
				{
					SVCoreUtility.RunWithElevatedPrivileges
					(delegate()
					{
						using (SiteWebPair pair = SVCoreUtility.GetSiteWebPair
						(hostName + relativeURL))
						{
							SPSite site = pair.Site;
							SPWeb web = pair.Web;
							SPList list = web.Lists[new Guid(listId)];
							SPListItem li = list.GetItemById(itemId);

							logger.Info("About to get the column value.");
							if (logger.IsDebugEnabled)
								logger.Debug("Column Name: {0}", new object[]{theColumnName});
							object value = li[theColumnName];

							theReturn = ((value != null) ? value.ToString () : "");
							if (logger.IsDebugEnabled)
								logger.Debug("Column Value: {0}", new object[]{theReturn});

							logger.Info("About to modify the SharePoint column value.");
							theReturn = ModifySharePointColumnValue(theReturn);
							logger.Info("Modified the SharePoint column value.");
							if (logger.IsDebugEnabled)
								logger.Debug("Modified Column Value: {0}", new object[]{theReturn});
						}
					});
				}
				catch (Exception e)
				{
				    logger.Warn("Exception thrown (continuing): {0}",
				      new object[]{e.ToString()});
					theReturn = "[" + theColumnName + "]";
				}
			}
			else
			{
				theReturn = "[" + theColumnName + "]";
			}

			theReturn = prefix + EscapeSql (theReturn);
			if (logger.IsDebugEnabled)
				logger.Debug("Return: {0}", new object[]{theReturn});
			trace_logger.Exiting();
			return theReturn;
		}

		/// <summary>
		/// Processes the argument substitutions.
		/// </summary>
		/// <param name="theHashtable">The hashtable.</param>
		/// <param name="theXml">The XML.</param>
		public void ProcessArgumentSubstitutions (Hashtable theHashtable
		  , string theXml)
		{
			logger.Info ("Entering");
			ArrayList keys = new ArrayList (theHashtable.Keys);
			foreach (object k in keys)
			{
				string v = (string)theHashtable[k];
				theHashtable[k] = ProcessArgumentSubstitutions (v, theXml);
			}
			logger.Info ("Exiting");
		}

		/// <summary>
		/// Processes the argument substitutions.
		/// </summary>
		/// <param name="theArguments">The arguments.</param>
		/// <returns>The processed argument substitutions.</returns>
		public string ProcessArgumentSubstitutions (string theArguments)
		{
			return ProcessArgumentSubstitutions (theArguments, null, false);
		}

		/// <summary>
		/// Processes the argument substitutions.
		/// </summary>
		/// <param name="theArguments">The arguments.</param>
		/// <param name="theUseAtSign">Whether or not to use at sign (@).</param>
		public string ProcessArgumentSubstitutions (string theArguments,
		  bool theUseAtSign)
		{
			return ProcessArgumentSubstitutions (theArguments, null, theUseAtSign);
		}

		/// <summary>
		/// Processes the argument substitutions.
		/// </summary>
		/// <param name="theArguments">The arguments.</param>
		/// <param name="theXml">The integration form XML.</param>
		public string ProcessArgumentSubstitutions (string theArguments,
		  string theXml)
		{
			return ProcessArgumentSubstitutions (theArguments, theXml, false);
		}

		/// <summary>
		/// Processes the arguments substitutions.
		/// </summary>
		/// <param name="theArguments">The arguments.</param>
		/// <param name="theXml">The integration form XML.</param>
		/// <param name="theUseAtSign">Whether or not to use "@" to indicate XML,
		/// rather than a "[", which may not be available due to using XML/HTML
		/// entities.</param>
		/// <returns>A string after arguments substitutions have been
		/// processed.</returns>
		public string ProcessArgumentSubstitutions (string theArguments,
		  string theXml, bool theUseAtSign)
		{
			return ProcessArgumentSubstitutions (theArguments, theXml, theUseAtSign,
			  false);
		}

		/// <summary>
		/// Processes the arguments substitutions.
		/// </summary>
		/// <param name="theArguments">The arguments.</param>
		/// <param name="theXml">The integration form XML.</param>
		/// <param name="theUseAtSign">Whether or not to use "@" to indicate XML,
		/// rather than a "[", which may not be available due to using XML/HTML
		/// entities.</param>
		/// <param name="theEscapeSqlString">Whether or not to escape SQL strings.</param>
		/// <param name="theEscapeXmlString">Whether or not to escape XML strings.</param>
		/// <returns>A string after arguments substitutions have been
		/// processed.</returns>
		public string ProcessArgumentSubstitutions (string theArguments,
		  string theXml, bool theUseAtSign, bool theEscapeSqlString, bool theEscapeXmlString = false)
		{
			trace_logger.Entering();
			if (logger.IsDebugEnabled)
			{
				logger.Debug("Arguments: {0}", new object[]{theArguments});
				logger.Debug("XML: {0}", new object[]{theXml});
			}
			string resultArgs = theArguments;

			if (theArguments != null)
			{
				this.escapeSql = theEscapeSqlString;
				this.escapeXml = theEscapeXmlString;

				// Process pseudo-variables
				if (theUseAtSign)
				{
					resultArgs = resultArgs.Replace ("@[$svprocessid]",processId.ToString());
					resultArgs = resultArgs.Replace ("@[$Process.Id]",processId.ToString());
					resultArgs = resultArgs.Replace ("@[$svassignmentid]",assignmentId.ToString());
					resultArgs = resultArgs.Replace ("@[$Assignment.Id]",assignmentId.ToString());
				}
				resultArgs = resultArgs.Replace ("[$svprocessid]",processId.ToString());
				resultArgs = resultArgs.Replace ("$svprocessid",processId.ToString());
				resultArgs = resultArgs.Replace ("[$Process.Id]",processId.ToString());
				resultArgs = resultArgs.Replace ("[$svassignmentid]",assignmentId.ToString());
				resultArgs = resultArgs.Replace ("[$Assignment.Id]",assignmentId.ToString());
				resultArgs = resultArgs.Replace ("&quot;","\"");
				resultArgs = resultArgs.Replace ("&apos;","'");
				if (logger.IsDebugEnabled)
					logger.Debug("Arguments after pseudo-variable replacement: {0}", new object[]{resultArgs});

				useAtSign = theUseAtSign;
				// Process standard SharePoint environment pseudo-variables
				if (HttpContext.Current != null)
				{
					logger.Info("BRANCH: HTPP context is non-null.");
					SPWeb web = SPControl.GetContextWeb (HttpContext.Current);
					SPUser user = web.CurrentUser;

					if (user != null)
					{
						if (useAtSign)
						{
							resultArgs = resultArgs.Replace ("@[$CurrentUser.LoginName]",
								EscapeSql (user.LoginName));
							resultArgs = resultArgs.Replace ("@[$CurrentUser.Email]",
								EscapeSql (user.Email));
							resultArgs = resultArgs.Replace ("@[$CurrentUser.Name]",
								EscapeSql (user.Name));
							if (user.LoginName != null && user.LoginName.Length > 0
							  && user.LoginName.IndexOf ("\\") != -1 )
							{
								resultArgs = resultArgs.Replace ("@[$CurrentUser.UserName]",
									EscapeSql (user.LoginName.Substring (user.LoginName.IndexOf ("\\")+1)));
								resultArgs = resultArgs.Replace ("@[$CurrentUser.UserDomain]",
									EscapeSql (user.LoginName.Substring (0, user.LoginName.IndexOf ("\\"))));
							}
						}
	
						resultArgs = resultArgs.Replace ("[$CurrentUser.LoginName]",
							EscapeSql (user.LoginName));
						resultArgs = resultArgs.Replace ("[$CurrentUser.Email]",
							EscapeSql (user.Email));
						resultArgs = resultArgs.Replace ("[$CurrentUser.Name]",
							EscapeSql (user.Name));
						if (user.LoginName != null && user.LoginName.Length > 0
						  && user.LoginName.IndexOf ("\\") != -1 )
						{
							resultArgs = resultArgs.Replace ("[$CurrentUser.UserName]",
								EscapeSql (user.LoginName.Substring (user.LoginName.IndexOf ("\\")+1)));
							resultArgs = resultArgs.Replace ("[$CurrentUser.UserDomain]",
								EscapeSql (user.LoginName.Substring (0, user.LoginName.IndexOf ("\\"))));
						}
					}
	
					if (web != null)
					{
						resultArgs = resultArgs.Replace ("[$Site.Url]", web.Url);
						resultArgs = resultArgs.Replace ("[$Site.ServerRelativeUrl]",
						  web.ServerRelativeUrl);
						Uri uri = new Uri (web.Url);
						resultArgs = resultArgs.Replace ("[$Site.Authority]",
						  uri.GetLeftPart (UriPartial.Authority));
					}
				}
				else
				{
					logger.Info("BRANCH: HTPP context is null.");
					if (hostName != null && hostName.Length > 0)
					{
						logger.Info("BRANCH: Host name is non-null.");
						resultArgs = resultArgs.Replace ("[$Site.Authority]",
						  hostName);
					}
					if (relativeURL != null && relativeURL.Length > 0)
					{
						resultArgs = resultArgs.Replace ("[$Site.ServerRelativeUrl]",
						  relativeURL);
					}
					if (hostName != null && hostName.Length > 0
					  && relativeURL != null && relativeURL.Length > 0)
					{
						resultArgs = resultArgs.Replace ("[$Site.Url]", hostName + relativeURL);
					}
				}
				if (logger.IsDebugEnabled)
					logger.Debug("Arguments after SharePoint environment replacement: {0}", new object[]{resultArgs});


				// Process format function
				string pattern = "\\$Format\\([\\s]*\\\"([^\\\"]+)\\\"[\\s]*,[\\s]*(["
					+ @"\[]?[^\]\)]+[\]]?)[\s]*\)";
				if (Regex.IsMatch (resultArgs, pattern))
				{
					resultArgs = Regex.Replace (resultArgs, pattern,
					  new MatchEvaluator (ReplaceFormatFunction));
				}

				// Process environment variables
				// \[\%([^\%]+)%\]
				pattern = @"\[\%([^\%]+)%\]";
				if (Regex.IsMatch (resultArgs, pattern))
					resultArgs = Regex.Replace (resultArgs, pattern,
					  new MatchEvaluator (ReplaceEnvironmentVariable));
				if (logger.IsDebugEnabled)
					logger.Debug("Arguments after environment variable replacement: {0}", new object[]{resultArgs});


				// Process zentevex.config entries
				pattern = @"\[\$([^\$]+)\$\]";
				if (Regex.IsMatch (resultArgs, pattern))
					resultArgs = Regex.Replace (resultArgs, pattern
					  , new MatchEvaluator (ReplaceConfigValue));
				if (logger.IsDebugEnabled)
					logger.Debug("Arguments after zentevex.config replacement: {0}", new object[]{resultArgs});


				// Process XML matches
				xml = theXml;

				if (xml != null && xml.Length > 0)
				{
					// [/Data/CompanyName]
					pattern = @".?\[(/[^\]]+)\]";
					resultArgs = Regex.Replace (resultArgs, pattern
					  , new MatchEvaluator (ReplaceXmlValue));
					if (logger.IsDebugEnabled)
						logger.Debug("Arguments after form XML replacement: {0}", new object[]{resultArgs});
				}


				// Process SharePoint columns
				// [Candidate First Name]
 				pattern = @".?\[([^\]]+)\]";
				resultArgs = Regex.Replace (resultArgs, pattern
				  , new MatchEvaluator (ReplaceSharePointColumnValue));
				if (logger.IsDebugEnabled)
					logger.Debug("Arguments after SharePoint column replacement: {0}", new object[]{resultArgs});
			}

			trace_logger.Exiting();
			return resultArgs;
		}

		/// <summary>
		/// Splits quoted text.
		/// </summary>
		/// <param name="theText">The text.</param>
		/// <returns>An array of split text.</returns>
		private string[] SplitQuoted(string theText)
		{
			return SplitQuoted(theText, ",", "\"\"");
		}

		/// <summary>
		/// Splits quoted text.
		/// </summary>
		/// <param name="theText">The text.</param>
		/// <param name="theSeparator">The separator.</param>
		/// <returns>An array of split text.</returns>
		private string[] SplitQuoted(string theText, string theSeparator)
		{
			return SplitQuoted(theText, theSeparator, "\"\"");
		}

		/// <summary>
		/// Splits quoted text.
		/// </summary>
		/// <param name="theText">The text.</param>
		/// <param name="theSeparator">The separator.</param>
		/// <param name="theQuotes">The quotes.</param>
		/// <returns>An array of split text.</returns>
		private string[] SplitQuoted(string theText, string theSeparator,
		  string theQuotes)
		{
			ArrayList l = new ArrayList();
			string heading = Regex.Escape(theQuotes.Substring(0,1));
			string tailing = 
				Regex.Escape(theQuotes.Substring(theQuotes.Length-1,1));
			const string REGEX_SPLIT = 
	   			"\\s*({0}([^{1}]*){1}|([^{2}]+))\\s*";
			string str = 
				String.Format(REGEX_SPLIT,heading,tailing,theSeparator);
			MatchCollection mc = Regex.Matches(theText,str);
			foreach (Match m in mc)
			{
				string val = m.Groups[3].Value;
				if (val == null || val.Length == 0)
				{
					l.Add(m.Groups[2].Value);
				}
				else
				{
					l.Add(val);
				}
			}
			return (string[])l.ToArray(typeof(string));
		}

		/// <summary>
		/// Parses the arguments.
		/// </summary>
		/// <param name="theArguments">The arguments.</param>
		/// <returns>The hashtable of parsed pairs.</returns>
		public Hashtable ParseArguments (string theArguments, string theFormXml)
		{
			trace_logger.Entering();
			string[] pairs = SplitQuoted (theArguments);

			Hashtable h = new Hashtable ();

			for (int i=0,j=pairs.Length; i<j; ++i)
			{
				// strip any leading or trailing double quotes
				string s = pairs[i];
				if (s.StartsWith ("\""))
					s = s.Substring (1);
				if (s.EndsWith ("\""))
					s = s.Substring (0, s.Length-1);

				int index = s.IndexOf ("=");
				if (index != -1)
				{
					h[s.Substring(0, index).ToLower ()] = ProcessArgumentSubstitutions (
					  s.Substring (index + 1), theFormXml);
				}
				else
				{
					string errText = String.Format (rm.GetString ("Plugin.PluginCommon.InvalidParameter"), pairs[i]);
					throw new Exception (errText);
				}
			}
			trace_logger.Exiting();
			return h;
		}

		/// <summary>
		/// Parses the arguments.
		/// </summary>
		/// <param name="theArguments">The arguments.</param>
		/// <param name="replaceArguments">Whether or not to replace
		/// arguments.</param>
		/// <returns>The hashtable of parsed pairs.</returns>
		public Hashtable ParseArguments (string theArguments, bool replaceArguments
		  , Hashtable theOmitKeys)
		{
			trace_logger.Entering();
			if (logger.IsDebugEnabled)
			{
				logger.Debug("Arguments: {0}", new object[]{theArguments});
				logger.Debug("Replace arguments: {0}", new object[]{replaceArguments});
				logger.Debug("Omit keys: {0}", new object[]{theOmitKeys});
			}

			string theFormXml = null;

			// first, get the form XML
			if (hostName != null && relativeURL != null && listId != null)
			{
				SVCoreUtility.RunWithElevatedPrivileges
					(delegate()
					{
						using (SiteWebPair pair = SVCoreUtility.GetSiteWebPair
						(hostName+relativeURL))
						{
							SPSite site = pair.Site;
							SPWeb web = pair.Web;
							SPList list = web.Lists[new Guid(listId)];

							if (SVCoreUtility.IsFormExList (list))
							{
								SPListItem li = list.GetItemById(itemId);
								theFormXml = (string)li["FormXml"];
								this.FormXml = theFormXml;
							}
						}
					});
			}

			string[] pairs = SplitQuoted (theArguments);

			Hashtable h = new Hashtable ();

			for (int i=0,j=pairs.Length; i<j; ++i)
			{
				// strip any leading or trailing double quotes
				string s = pairs[i];
				if (s.StartsWith ("\""))
					s = s.Substring (1);
				if (s.EndsWith ("\""))
					s = s.Substring (0, s.Length-1);

				int index = s.IndexOf ("=");
				if (index != -1)
				{
					if (replaceArguments)
					{
						string key = s.Substring(0, index).ToLower ();
						if (theOmitKeys == null || theOmitKeys[key] == null)
							h[s.Substring(0, index).ToLower ()] =
							  ProcessArgumentSubstitutions (s.Substring (index + 1), theFormXml);
						else
							h[s.Substring(0, index).ToLower ()] =
							  s.Substring (index + 1);
					}
					else
						h[s.Substring(0, index).ToLower ()] =
						  s.Substring (index + 1);
				}
				else
				{
					string errText = String.Format (rm.GetString ("Plugin.PluginCommon.InvalidParameter"), pairs[i]);
					throw new Exception (errText);
				}
			}
			trace_logger.Exiting();
			return h;
		}

		/// <summary>
		/// Parses the arguments.
		/// </summary>
		/// <param name="theArguments">The arguments.</param>
		/// <param name="replaceArguments">Whether or not to replace
		/// arguments.</param>
		/// <returns>The hashtable of parsed pairs.</returns>
		public Hashtable ParseArguments (string theArguments, bool replaceArguments)
		{
			return ParseArguments(theArguments, replaceArguments, null);
		}

		/// <summary>
		/// Parses the arguments.
		/// </summary>
		/// <param name="theArguments">The arguments.</param>
		/// <returns>The hashtable of parsed pairs.</returns>
		public Hashtable ParseArguments (string theArguments)
		{
			return ParseArguments(theArguments, false);
		}

		/// <summary>
		/// Convert a possibly null value to a string representation.
		/// </summary>
		/// <param name="o">The object to convert.</param>
		/// <returns>The string representation of the object or empty string if 
		/// the object is null.</returns>
		protected string SafeToString (object o)
		{
			if (o == null)
				return "";
			return o.ToString ();
		}

		/// <summary>
		/// Loads the XML namespace.
		/// </summary>
		/// <param name="xmlDoc">The XML document.</param>
		/// <returns>The XML namespace manager.</returns>
		protected XmlNamespaceManager LoadXmlNamespace (XmlDocument xmlDoc)
		{
			trace_logger.Entering();
			XmlNamespaceManager ns = new XmlNamespaceManager (xmlDoc.NameTable);

			foreach (XmlAttribute attr in xmlDoc.DocumentElement.Attributes)
			{
				if (attr.Name.IndexOf ("xmlns:") == 0)
				{
					string prefix = attr.Name.Substring (6);
				    ns.AddNamespace (prefix, attr.Value);
				}
			}
			trace_logger.Exiting();
			return ns;
		}

		/// <summary>
		/// Gets the string.
		/// </summary>
		/// <param name="theNode">The node.</param>
		/// <returns>The string.</returns>
		protected string GetString (XmlNode theNode)
		{
			trace_logger.Entering();
			StringWriter sw = new StringWriter ();
			XmlTextWriter xtw = new XmlTextWriter (sw);
			xtw.Formatting = Formatting.None;
			theNode.WriteTo (xtw);
			xtw.Flush ();
			string nodeAsText = sw.ToString ();
			trace_logger.Exiting();
			return nodeAsText;
		}
		
		/// <summary>
		/// Called by the WF engine when the WF script associated with a plugin
		/// is terminated.
		/// </summary>
		/// <param name="theXml">The XML.</param>
		/// <returns>Returns whether the plug-in worked successfully.</returns>
		public virtual bool OnWorkFlowEvent (string theXml)
		{
			return true;
		}

		/// <summary>
		/// Gets the workflow context.
		/// </summary>
		/// <returns>The workflow context.</returns>
		protected WFContext GetContext ()
		{
			trace_logger.Entering();
			WFContext context = null;

			SPWeb web = SPControl.GetContextWeb (HttpContext.Current);
			SVConfigurationContext config = new SVConfigurationContext (web.Url);
			IGlobalConfiguration globalConfig
			  = GlobalConfigurationFactory.GetInstance ()
			  .GetGlobalConfiguration (config);
			String conn = globalConfig.GetValue("SqlConnection");
			context = new WFContext("", "", conn);
			using (SVCoreUtility.GetDatabaseImpersonator(globalConfig))
			{
				context.openConnection();
			}
			trace_logger.Exiting();
			return context;
		}
		
		/// <summary>
		/// Gets the context.
		/// </summary>
		/// <param name="theUrl">The integration url.</param>
		/// <returns>The context.</returns>
		protected WFContext GetContext (string theUrl)
		{
			trace_logger.Entering();
			WFContext context = null;

			SVConfigurationContext config = new SVConfigurationContext (theUrl);
			IGlobalConfiguration globalConfig
			  = GlobalConfigurationFactory.GetInstance ()
			  .GetGlobalConfiguration (config);
			String conn = globalConfig.GetValue("SqlConnection");
			context = new WFContext("", "", conn);
			using (SVCoreUtility.GetDatabaseImpersonator(globalConfig))
			{
				context.openConnection();
			}
			trace_logger.Exiting();
			return context;
		}

		/// <summary>
		/// Determines if the string is 'true' or not ('false', 'on', 'off',
		/// '1', '0', 'yes', 'no', null, ...).
		/// </summary>
		/// <param name="s">The string value.</param>
		/// <returns>Whether or not the string was affirmative.</returns>
		protected bool IsAffirmative (string s)
		{
			trace_logger.Entering();
			bool yepper = false;
			if (s != null)
			{
				s = s.ToLower ();
				yepper = (s == "true" || s == "on" || s == "1" || s == "yes");
			}
			if (logger.IsDebugEnabled)
				logger.Debug("Return: {0}", new object[]{yepper});
			trace_logger.Exiting();
			return yepper;
		}

		/// <summary>
		/// Gets the type from field type.
		/// </summary>
		/// <param name="theFieldType">Type of the field.</param>
		/// <returns>The type.</returns>
		public Type GetTypeFromFieldType (SPFieldType theFieldType)
		{
			trace_logger.Entering();
			if (logger.IsDebugEnabled)
				logger.Debug("Field Type: {0}", new object[]{theFieldType.GetTypeCode()});
			Type fieldType = null;
			switch (theFieldType)
			{
			  case SPFieldType.Integer:
				fieldType = typeof (int);
				break;
			  case SPFieldType.Number:
				fieldType = typeof (float);
				break;
			  case SPFieldType.Text:
			  case SPFieldType.Note:
				fieldType = typeof (string);
				break;
			  case SPFieldType.DateTime:
				fieldType = typeof (DateTime);
				break;
			  case SPFieldType.Boolean:
				fieldType = typeof (bool);
				break;
			}
			trace_logger.Exiting();
			return fieldType;
		}

		/// <summary>
		/// Replaces the illegal characters.
		/// </summary>
		/// <param name="theFileName">Name of the file.</param>
		/// <returns>The string representing the file name.</returns>
		public string ReplaceIllegalCharacters (string theFileName)
		{
			return ReplaceIllegalCharacters (theFileName, "_");
		}

		/// <summary>
		/// Replaces the illegal characters.
		/// </summary>
		/// <param name="theFileName">Name of the file.</param>
		/// <param name="theReplacement">The replacement.</param>
		/// <returns>The string representing the file name.</returns>
		public string ReplaceIllegalCharacters (string theFileName, string theReplacement)
		{
			trace_logger.Entering();
			theFileName = theFileName.Replace ("/", theReplacement);
			theFileName = theFileName.Replace ("\\", theReplacement);
			theFileName = theFileName.Replace (":", theReplacement);
			theFileName = theFileName.Replace ("*", theReplacement);
			theFileName = theFileName.Replace ("?", theReplacement);
			theFileName = theFileName.Replace ("<", theReplacement);
			theFileName = theFileName.Replace (">", theReplacement);
			theFileName = theFileName.Replace ("\"", theReplacement);
			if (logger.IsDebugEnabled)
				logger.Debug("Return: {0}", new object[]{theFileName});
			trace_logger.Exiting();
			return theFileName;
		}

		/// <summary>
		/// Replaces the illegal characters in file path.
		/// </summary>
		/// <param name="theFilePath">The file path.</param>
		/// <param name="theReplacement">The replacement.</param>
		/// <returns>The string representing the file name.</returns>
		public string ReplaceIllegalCharactersInFilePath (string theFilePath, string theReplacement)
		{
			trace_logger.Entering();
			string[] pathList = theFilePath.Split('\\');
			for (int i = 1; i < pathList.Length;i++)
			{
				pathList[i] = ReplaceIllegalCharacters(pathList[i], theReplacement);
			}
			theFilePath = String.Join("\\",pathList);

			if (logger.IsDebugEnabled)
				logger.Debug("Return: {0}", new object[]{theFilePath});
			trace_logger.Exiting();
			return theFilePath;
		}
		
		/// <summary>
		/// Synchronizes the fields.
		/// </summary>
		/// <param name="theSourceListItem">The source list item.</param>
		/// <param name="theDestinationListItem">The destination list item.</param>
		protected void SynchronizeFields (SPListItem theSourceListItem
		  , SPListItem theDestinationListItem)
		{
			trace_logger.Entering();
			if (logger.IsDebugEnabled)
			{
				if (theSourceListItem != null)
					logger.Debug("Source List: {0}", new object[]{theSourceListItem.ParentList.Title});
				if (theDestinationListItem != null)
					logger.Debug("Destination List: {0}", new object[]{theDestinationListItem.ParentList.Title});
			}

			bool anyChanges = false;
			SPFieldCollection fields = theDestinationListItem.ParentList.Fields;
			foreach (SPField field in fields)
			{
				if (!field.FromBaseType && !field.Hidden && !field.ReadOnlyField)
				{
					if (logger.IsDebugEnabled)
					logger.Debug("The field '{0}' is a candidate for copy.", new object[]{field.Title});
					try
					{
						theDestinationListItem[field.Title] = theSourceListItem[field.Title];
						anyChanges = true;
						logger.Info("The field was copied.");
					}
					catch (Exception e)
					{
						logger.Info("There was a problem copying the field (continuing): {0}", new object[]{e.ToString()});
					}
				}
			}

			if (anyChanges)
				theDestinationListItem.Update ();
			trace_logger.Exiting();
		}

		/// <summary>
		/// Gets the CAML.
		/// </summary>
		/// <param name="theQuery">The query.</param>
		/// <param name="theList">The list.</param>
		/// <returns>The CAML.</returns>
		protected string GetCAML (string theQuery, SPList theList, SVDateTime svDT)
		{
			trace_logger.Entering();
			if (logger.IsDebugEnabled)
				logger.Debug("Query: {0}", new object[]{theQuery});

			Evaluator evaluator = new Evaluator (svDT);
			Hashtable types = new Hashtable ();

			logger.Info("About to process the SPFields.");
			SPFieldCollection fields = theList.Fields;
			Type type;
			foreach (SPField field in fields)
			{
				logger.Info("About to get the type.");
				type = GetTypeFromFieldType (field.Type);
				logger.Info("Got the type.");

				if (type != null)
				{
					logger.Info("Type is non-null.");
					if (logger.IsDebugEnabled)
						logger.Debug("Type: {0}", new object[]{type.ToString()});
					types[field.Title] = new EvalSPField (type, field.InternalName);
				}
			}
			logger.Info("Processed the SPFields.");

			logger.Info("About to create the CAML.");
			theQuery = theQuery.Replace ("&quot;", "\"");
			string returnCaml = evaluator.GenerateCAML (theQuery, types);
			if (returnCaml == null)
				returnCaml = "";
			returnCaml = ProcessArgumentSubstitutions (returnCaml, null, false, false, true);
			logger.Info("Created the CAML.");
			if (logger.IsDebugEnabled)
				logger.Debug("CAML: {0}", new object[]{returnCaml});
			trace_logger.Exiting();
			return returnCaml;
		}

	} // class PluginCommon
} // namespace ZenteVex.Plugin
