/*
 * Writes values into columns of a SharePoint list item as a workflow action, using an option
 * string parsed by WFParms. OnWorkFlowEvent first removes the control options (site, list, query,
 * expression, autocheckout) and reads the originating item and its form XML. It then picks the
 * target item: the first query result, the first item of an overridden site or list, or otherwise
 * the originating item. Each remaining option names a target column, whose value comes from field
 * references, argument substitution, the $Name, $Revision and $Date directive helpers, or
 * expression evaluation; all values are written in one call at the end.
 */
using System;
using System.Collections;
using System.Data;
using System.Text.RegularExpressions;
using System.Resources;
using System.Reflection;

using Microsoft.SharePoint;
using ZenteVex.NameGen;
using ZenteVex.SVCore;
using ZenteVex.PluginHelper;

namespace ZenteVex.Plugin
{
	/// <summary>
	/// Sets a column value on a specific SP list item
	/// </summary>
	public class SetColumn: PluginCommon, IWFPluginAction
	{
		#region Member Declarations
		/// <summary>
		/// Logger names come from the declaring type, read by reflection inside the static
		/// initializer; the trace and timer loggers add their own prefixes.
		/// </summary>
		static SVLogger logger       = SVLogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType.ToString());
		static SVLogger trace_logger = SVLogManager.GetLogger("Trace." + MethodBase.GetCurrentMethod().DeclaringType.ToString());
		static SVLogger timer_logger = SVLogManager.GetLogger("Timer." + MethodBase.GetCurrentMethod().DeclaringType.ToString());
		static ResourceManager rm    = new ResourceManager("ZenteVex.Plugin.DalsaLin", Assembly.GetExecutingAssembly());
		#endregion

		#region IWFPluginAction interface
		/// <summary>
		/// Returns true whenever it finishes, and reports failures by throwing; the one exception
		/// is a field reference that cannot be read, which is logged and skipped.
		/// </summary>
		public bool OnWorkFlowEvent()
		{
			trace_logger.Entering();

			if(logger.IsDebugEnabled)
			{
				logger.Debug("AppDomain.BaseDirectory: '{0}'", AppDomain.CurrentDomain.BaseDirectory);

				logger.Debug( "Site Url: " + relativeURL);
				logger.Debug( "Host: " + hostName);
				logger.Debug( "Web Guid: " + webId );
				logger.Debug( "List Name: " + listName);
				logger.Debug( "List Guid: " + listId);
				logger.Debug( "Item Id: " + itemId);
			}

			SPSite site = null;
			SPWeb  web  = null;
			SPList sourceList = null;
			SPList targetList = null;
			SPListItem sourceItem = null;
			SPListItem targetItem = null;
			SPFieldCollection fields = null;
			// Set by any of site, list or query; it makes the target the first list item or the
			// first query result instead of the item with the originating id.
			bool siteSpecified = false;

			WFParms opts = new WFParms();
			opts.parse(arguments,true);

			// Override hte default site, if specified.
			string theUrl = hostName + relativeURL;
			string theListName = listName;
			if( opts.getParm("site") != null )
			{
				theUrl = opts.getParm("site");
				// Each control option is removed as soon as it is read, so the keys collected
				// later hold only target column names.
				opts.Remove("site");
				siteSpecified = true;
			}

			// Override hte defala list, if specified.
			if( opts.getParm("list") != null )
			{
				theListName = opts.getParm("list");
				opts.Remove("list");
				siteSpecified = true;
			}

			// Check if there is a query
			string theQuery = null;
			if( opts.getParm("query") != null )
			{
				theQuery = opts.getParm("query");
				opts.Remove("query");
				siteSpecified = true;
			}

			// Check to see if the target field contains a expression that needs to be evaluated.
			bool isExpression = false;
			if( opts.getParm("expression") != null )
			{
				string x = opts.getParm("expression");
				x = x.ToLower();
				// The test is case-insensitive: "Yes", "TRUE" or "1" turn evaluation on, and any
				// other value leaves it off; the option is removed either way.
				if( x == "yes" || x == "true" || x == "1" )
				{
					isExpression = true;
				}
				opts.Remove("expression");
			}

			bool AutoCheckout = false;
			if( opts.getParm("autocheckout") != null )
			{
				string x = opts.getParm("autocheckout");
				x = x.ToLower();
				if( x == "yes" || x == "true" || x == "1" )
				{
					AutoCheckout = true;
				}
				opts.Remove("autocheckout");
			}

			string [] keys = opts.getKeys();
			// The date context always uses the originating site URL, even when the target site is
			// overridden.
			SVDateTime svDT = new SVDateTime(hostName + relativeURL);

			SVCoreUtility.RunWithElevatedPrivileges(delegate()
			{
				// Maps target column title to its resolved value. Hashtable.Add throws when two
				// keys resolve to the same title, so each column can be set only once per call.
				Hashtable newFieldHash = new Hashtable();

				// Always open the originating site name. The source item is used in the
				// calculations of source container field values.
				if(logger.IsDebugEnabled) { logger.Debug("About to instantiate the site: {0}", hostName + relativeURL); }
				// Stays null unless the originating list is a form list; it is used only by the
				// default value branch below.
				string sourceForm = null;
				using (SiteWebPair siteWebPair = SVCoreUtility.GetSiteWebPair(hostName + relativeURL))
				{
					site = siteWebPair.Site;
					web = siteWebPair.Web;
					sourceList = web.Lists[listName];
					sourceItem = sourceList.GetItemById(itemId);
					if (SVCoreUtility.IsFormExList(sourceList))
					{
						sourceForm = (string)sourceItem["FormXml"];
					}
				}

				if(logger.IsDebugEnabled) { logger.Debug("About to instantiate the site: {0}", theUrl); }

				ZenteVex.WorkFlow.Eval.Evaluator eval = new ZenteVex.WorkFlow.Eval.Evaluator(svDT);

				using (SiteWebPair siteWebPair = SVCoreUtility.GetSiteWebPair(theUrl))
				{
					site = siteWebPair.Site;
					web = siteWebPair.Web;
					targetList = web.Lists[theListName];

					if( theQuery != null && theQuery.Length > 0 )
					{
						Hashtable hash = new Hashtable();
						logger.Info("About to process the SPFields.");
						foreach( SPField field in targetList.Fields )
						{
							logger.Info("About to get the type.");
							// Fields whose SharePoint type maps to no .NET type are left out of
							// the map, so the query cannot refer to them.
							Type type = GetTypeFromFieldType(field.Type);
							logger.Info("Got the type.");
							if(type != null)
							{
								logger.Info("Type is non-null.");
								if(logger.IsDebugEnabled) { logger.Debug("Type: {0}", type.ToString()); }
								hash[field.Title] = new ZenteVex.WorkFlow.Eval.EvalSPField(type, field.InternalName);
							}
						}
						logger.Info("Processed the SPFields.");

						logger.Info("About to create the CAML.");

						// Quotes arrive entity-encoded in the option string and are decoded before
						// parsing; each column value below is decoded the same way.
						theQuery = theQuery.Replace("&quot;", "\"");
						string strCAML = eval.GenerateCAML(theQuery, hash);
						if( strCAML == null ) { strCAML = ""; }
						// Argument placeholders are replaced in the CAML text after the evaluator
						// has generated it.
						strCAML = ProcessArgumentSubstitutions(strCAML, null, false, false, true);

						logger.Info("Created the CAML.");

						if(logger.IsDebugEnabled) { logger.Debug("CAML: {0}", strCAML); }

						SPQuery camlQuery = new SPQuery();
						camlQuery.Query = strCAML;

						logger.Info("About to query the SPList.");
						SPListItemCollection queryResults = targetList.GetItems(camlQuery);
						logger.Info("Queried the SPList.");

						if( queryResults.Count > 0 )
						{
							// We only want to work with the first item that was returned.
							targetItem = queryResults[0];
						}
						else
						{
							logger.Warn("The query did not return any results.");
							// When there are no matches the action stops; when there are several,
							// only the first is updated.
							throw new Exception(rm.GetString("Plugin.SetColumn.EmptyQueryResults"));
						}

					}
					else if( siteSpecified )
					{
						// A site override was specified. Continue to retrieve the first item in the list.
						try
						{
							// A failure here is only logged; the null check below then turns it
							// into the localized empty-list error.
							targetItem = SVCoreUtility.GetListItemByIndex(targetList, 0);
						}
						catch(Exception e)
						{
							logger.Error("An error occured: {0}", e.Message);
						}
						if( targetItem == null )
						{
							throw new Exception(String.Format(rm.GetString("Plugin.SetColumn.EmptyList"), theListName));
						}
					}
					else
					{
						// With no overrides, the target is the originating item in the same site
						// and list.
						targetItem = targetList.GetItemById(itemId);
					}

					fields = targetList.Fields;
					web.AllowUnsafeUpdates = true;
					foreach(string key in keys)
					{
						if(logger.IsDebugEnabled) { logger.Debug("About to process key: {0}", key); }
						string theValue  = opts.getParm(key);
						theValue = theValue.Replace("&quot;", "\"");

						if(logger.IsDebugEnabled) { logger.Debug("Key: {0}, Value: {1}", key, theValue); }
						string theTarget = ZenteVex.PluginHelper.PluginUtil.getFieldTitle(key);
						if(logger.IsDebugEnabled) { logger.Debug("Target: {0}", theTarget); }
						SPField theField;
						try
						{
							theField = fields[theTarget];
						}
						catch(Exception e)
						{
							logger.Error("Exception thrown: {0}", e.ToString());
							string strError = String.Format(rm.GetString("Plugin.SetColumn.FieldError"), theTarget);
							throw new Exception( strError);
						}
						if( theField.ReadOnlyField )
						{
							// A read-only column stops the whole action before anything is
							// written, because all writes happen after the loop.
							throw new Exception("'" + theTarget + "' is read only field");
						}

						string theColumnValue = theValue;

						// Get argument values
						if( ZenteVex.PluginHelper.PluginUtil.isField( theValue ) )
						{
							try
							{
								// Field references are read from the originating item, not the
								// target. On failure, continue skips only this column, so the
								// other columns are still written.
								theColumnValue = ZenteVex.PluginHelper.PluginUtil.getValue( theValue, sourceItem );
								newFieldHash.Add(theTarget, theColumnValue);
							}
							catch(Exception e)
							{
								// Address scenarios where fields are unpromoted.
								logger.Error("Exception thrown: {0}", e.ToString());
								logger.Error("Make certain that the field '{0}' is exported from the InfoPath form.", theValue);
								continue;
							}
						}
						else if( theValue.IndexOf("[$") == 0 )
						{
							string theForm = null;
							// Form XML is passed only when the originating list's base template is
							// the forms type.
							if( (int)sourceItem.ParentList.BaseTemplate == SVConstants.SPLISTTYPE_FORMS )
							{
								theForm = (string)sourceItem["FormXml"];
							}
							theColumnValue = ProcessArgumentSubstitutions(theValue, theForm);
							newFieldHash.Add(theTarget, theColumnValue);
						}
						else if( theValue.IndexOf("$", 0) == 0 )
						{
							if( theValue.ToLower().StartsWith("$format") )
							{
								// Matches $Format("fmt", arg), where arg may be wrapped in
								// brackets. Each match is replaced through ReplaceFormatFunction,
								// and text outside the matches is kept.
								string pattern = @"\$Format\([\s]*\""([^\""]+)\""[\s]*,[\s]*([\[]?[^\]\)]+[\]]?)[\s]*\)";
								theColumnValue = Regex.Replace(theValue, pattern, new MatchEvaluator(this.ReplaceFormatFunction));
								newFieldHash.Add(theTarget, theColumnValue);
							}
							else if( theValue.ToLower().StartsWith("$name") )
							{
								// Passes on the text after the directive name, so $Name(Tpl) gives
								// "(Tpl)". The prefix test ignores case, but the cut uses the
								// fixed length of the name.
								theColumnValue = processNameDirective( theValue.Substring("$Name".Length, theValue.Length - "$Name".Length),
									sourceItem, site.ID.ToString(), web.ID.ToString(), svDT);
								newFieldHash.Add(theTarget, theColumnValue);
							}
							else if( theValue.ToLower().StartsWith("$revision") )
							{
								theColumnValue = processRevisionDirective( theValue.Substring("$Revision".Length, theValue.Length - "$Revision".Length),
									sourceItem, site.ID.ToString(), web.ID.ToString(), svDT);
								newFieldHash.Add(theTarget, theColumnValue);
							}
							else if( theValue.ToLower().StartsWith("$date") )
							{
								// This is the only branch that stores a DateTime rather than a
								// string.
								DateTime dt = processDateDirective( theValue.Substring("$Date".Length, theValue.Length - "$Date".Length), sourceItem);
								newFieldHash.Add(theTarget, dt);
							}
							else if( theValue.ToLower().StartsWith("$regexpextract") )
							{
								string pattern = @"\$RegExpExtract\([\s]*\""([^\""]+)\""[\s]*,[\s]*([\[]?[^\]\)]+[\]]?)[\s]*\)";
								theColumnValue = Regex.Replace(theValue, pattern, new MatchEvaluator(this.ReplaceRegExpExtractFunction));
								newFieldHash.Add(theTarget, theColumnValue);
							}
							else
							{
								newFieldHash.Add(theTarget, theColumnValue);
							}
						}
						else if( theValue.Length > 1 && (theValue.Substring(0,1) == "\"" && theValue.Substring(theValue.Length - 1, 1) == "\"" ||
								 theValue.Substring(0,1) == "\'" && theValue.Substring(theValue.Length - 1, 1) == "\'"))
						{
							// Get first and last characters. If they both quotes, then strip them.
							theValue = theValue.Substring(1, theValue.Length - 1);
							// Example: 'abc' or "abc" becomes abc. A lone quote character or mixed
							// quotes, such as 'abc", go to the default branch instead.
							theValue = theValue.Substring(0, theValue.Length - 1);
							theValue = ProcessArgumentSubstitutions(theValue);
							newFieldHash.Add(theTarget, theValue);
						}
						else
						{
                            string strForm = sourceForm;
                            // Default branch: placeholders are replaced using the originating
                            // form, and when expression is on the result is evaluated and stored
                            // as a string.
                            theColumnValue = ProcessArgumentSubstitutions(theColumnValue, strForm);

							if( isExpression )
							{
								logger.Info("About to process the expression.");
								theColumnValue = eval.EvaluateExp(theColumnValue).ToString();
							}

							if(logger.IsDebugEnabled)
							{
								logger.Debug("Target: {0}", theTarget);
								logger.Debug("Value: {0}", theColumnValue);
							}
							newFieldHash.Add(theTarget, theColumnValue);
						}
					}

					// Every column is written in one call, after all keys are resolved, with the
					// item addressed by IDs; AutoCheckout is passed through.
					ZenteVex.PluginHelper.PluginUtil.updateItemFields(
						newFieldHash, targetItem.ID, targetList.ID, site.ID, web.ID, AutoCheckout );
				}
			});
			trace_logger.Exiting();
			return true;
		}
		#endregion

		private IGlobalConfiguration configuration = null;
		
		/// <summary>
		/// Loads the global configuration for the originating site on first use and keeps it in the
		/// instance field.
		/// </summary>
		private IGlobalConfiguration GetConfiguration() 
		{
			if(configuration == null) 
			{
				SVConfigurationContext ctx = new SVConfigurationContext(hostName + relativeURL);
				configuration = ZenteVex.SVCore.GlobalConfigurationFactory.GetInstance().GetGlobalConfiguration(ctx);
			}
			return configuration;
		}

		private string GetDsn()
		{
			string connStr = (string)GetConfiguration().GetValue("SqlConnection");
			if( connStr == null )
			{
				throw new System.Exception( rm.GetString("Plugin.SetColumn.DatabaseConnectionStringNotFound") );
			}
			return connStr;
		}

		/// <summary>
		/// Expects nameParm to start with "(" (an empty string makes Substring throw). Every
		/// parenthesis is removed, placeholders are replaced and the result is resolved against the
		/// item, so "(Tpl)" yields the template Tpl; the name is then built from the site and web
		/// GUIDs with elevated privileges.
		/// </summary>
		private string processNameDirective( string nameParm, SPListItem item, string theSiteGuid, string theWebGuid, SVDateTime svDT)
		{
			if( nameParm.Substring(0,1) != "(")
			{
				// Throw Exception
				string errStr = String.Format( rm.GetString("Plugin.SetColumn.SyntaxError"), nameParm);
				throw new System.Exception(errStr);
			}

			string parms = nameParm.Replace("(", "");
			parms = parms.Replace(")", "");
			parms = ProcessArgumentSubstitutions(parms);
			parms = ZenteVex.PluginHelper.PluginUtil.getValue( parms, item );
			string theReturn = null;

			SVCoreUtility.RunWithElevatedPrivileges(delegate()
			{
				SVNameGen nameGen = new SVNameGen(theSiteGuid, theWebGuid, svDT);
				theReturn = nameGen.MakeNameFromTemplate(parms);
			});

			return theReturn;
		}

		private string processRevisionDirective( string nameParm, SPListItem item, string theSiteGuid, string theWebGuid, SVDateTime svDT)
		{
			trace_logger.Entering();

			if(logger.IsDebugEnabled)
			{
				logger.Debug("Name: {0}", nameParm);
				logger.Debug("Site GUID: {0}", theSiteGuid);
				logger.Debug("Web GUID: {0}", theWebGuid);
			}

			string revValue = null;

			if( nameParm.Substring(0,1) != "(")
			{
				// Throw Exception
				string errStr = String.Format( rm.GetString("Plugin.SetColumn.SyntaxError"), nameParm);
				throw new System.Exception(errStr);
			}

			string parms = nameParm.Replace("(", "");
			parms = parms.Replace(")", "");
			// The text before the first colon is replaced and resolved as the template; the second
			// part is resolved as the revision without replacement, and any further parts are
			// ignored. For example, "(Tpl:Rev)" gives Tpl and Rev, and with no colon revValue
			// stays null.
			string [] theValues = parms.Split(':');
			theValues[0] = ProcessArgumentSubstitutions(theValues[0]);
			string tName = ZenteVex.PluginHelper.PluginUtil.getValue( theValues[0], item );
			if( theValues.Length > 1 )
			{
				revValue = ZenteVex.PluginHelper.PluginUtil.getValue( theValues[1], item );
			}
			string theReturn = null;

			SVCoreUtility.RunWithElevatedPrivileges(delegate()
			{
				SVNameGen nameGen = new SVNameGen(theSiteGuid, theWebGuid, svDT);
				theReturn = nameGen.MakeNameFromTemplate(tName, revValue);
			});

			trace_logger.Exiting();
			return theReturn;
		}

		private DateTime processDateDirective( string nameParm, SPListItem item)
		{
			trace_logger.Entering();

			if( nameParm.Substring(0,1) != "(")
			{
				// Throw Exception
				string errStr = String.Format( rm.GetString("Plugin.SetColumn.SyntaxError"), nameParm);
				throw new System.Exception(errStr);
			}

			string parms = nameParm.Replace("(", "");
			parms = parms.Replace(")", "");
			parms = ProcessArgumentSubstitutions(parms);
			string numOfDays = ZenteVex.PluginHelper.PluginUtil.getValue( parms, item );
			// The text must resolve to an integer, or Parse throws. "(7)" gives a week after the
			// current local time, and "(-2)" gives two days before it.
			int howManyDays = System.Int32.Parse( numOfDays );
			DateTime theReturn = new DateTime();
			theReturn = DateTime.Now;
			theReturn = theReturn.AddDays(howManyDays);

			if(logger.IsDebugEnabled) { logger.Debug("Return: {0}", theReturn); }

			trace_logger.Exiting();
			return theReturn;
		}
	}
}
