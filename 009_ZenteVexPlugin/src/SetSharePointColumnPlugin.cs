/*
 * Sets one column to a single value on every item of a SharePoint list that an optional query
 * selects. The site, list, column and value arguments get placeholder substitution, while the raw
 * query is substituted only after it has been turned into CAML. Under elevated privileges it opens
 * the site and web, builds a table of the list's supported fields keyed by title, and uses it both
 * to generate the CAML and to pick the target column's type. Each matching item then receives the
 * converted value and is saved one at a time.
 */
using System;
using System.Collections;
using System.Diagnostics;
using System.Reflection;

using Microsoft.SharePoint;
using Microsoft.SharePoint.Utilities;
using Microsoft.SharePoint.WebControls;

using ZenteVex.SVCore;
using ZenteVex.PluginHelper;
using ZenteVex.WorkFlow.Eval;

namespace ZenteVex.Plugin
{
    public class SetSharePointColumnPlugin : PluginCommon, IWFPluginAction
    {

        /// <summary>
        /// The logger names come from the declaring type, so the trace and timer loggers differ
        /// from the main logger only by their prefix.
        /// </summary>
        private static SVLogger logger = SVLogManager.GetLogger(MethodInfo.GetCurrentMethod().DeclaringType.ToString());
        private static SVLogger trace_logger = SVLogManager.GetLogger("Trace." + MethodInfo.GetCurrentMethod().DeclaringType.ToString());
        private static SVLogger timer_logger = SVLogManager.GetLogger("Timer." + MethodInfo.GetCurrentMethod().DeclaringType.ToString());

		/// <summary>
		/// Runs once per workflow event. When it completes it returns true, whether or not any item
		/// was updated.
		/// </summary>
		public bool OnWorkFlowEvent()
		{
            trace_logger.Entering();

            if (logger.IsDebugEnabled)
            {
                logger.Debug("AppDomain.BaseDirectory: '{0}'", AppDomain.CurrentDomain.BaseDirectory);
                logger.Debug("Site Url: " + this.relativeURL);
                logger.Debug("Host: " + this.hostName);
                logger.Debug("Web Guid: " + this.webId);
                logger.Debug("List Name: " + this.listName);
                logger.Debug("List Guid: " + this.listId);
                logger.Debug("Item Id: " + this.itemId);
            }

            // Hashtable lookups for absent argument names give null, so each argument below starts
            // as null when not supplied.
            Hashtable parsedArgs = ParseArguments(this.arguments);

            string theSiteArgument = ProcessArgumentSubstitutions((string)parsedArgs["site"]);
            string theListArgument = ProcessArgumentSubstitutions((string)parsedArgs["list"]);
            // The query is left unsubstituted here because substitution runs on the generated CAML
            // instead, with its own flags.
            string theQueryArgument = (string)parsedArgs["query"];
            string theColumnArgument = ProcessArgumentSubstitutions((string)parsedArgs["column"]);
            string theValueArgument = ProcessArgumentSubstitutions((string)parsedArgs["value"]);

            SVDateTime svDT = new SVDateTime(theSiteArgument);

            SVCoreUtility.RunWithElevatedPrivileges(delegate()
            {

                // The using block disposes the site and web when the updates finish.
                using (SiteWebPair theSiteWebPair = SVCoreUtility.GetSiteWebPair(theSiteArgument))
                {
                SPSite theSite = theSiteWebPair.Site;
                SPWeb theWeb = theSiteWebPair.Web;
                // This lets item updates go through without a form digest check.
                theWeb.AllowUnsafeUpdates = true;

                // The list is looked up by its title, not its internal name.
                SPList theList = theWeb.Lists[theListArgument];
                Evaluator eval = new Evaluator(svDT);

                Hashtable spFieldTable = new Hashtable();

                logger.Info("About to process the SPFields.");
                // Each field title maps to its mapped type and internal name, and a later field
                // with a duplicate title overwrites the earlier one.
                foreach (SPField field in theList.Fields)
                {
                    logger.Info("About to get the type.");
                    Type theType = GetTypeFromFieldType(field.Type);
                    logger.Info("Got the type.");

                    // Do not want to throw an exception, so ignore unsupported types.
                    if (theType != null)
                    {
                        logger.Info("Type is non-null.");
                        if (logger.IsDebugEnabled)
                        {
                            logger.Debug("Type: {0}", theType.ToString());
                        }

                        spFieldTable[field.Title] = new EvalSPField(theType, field.InternalName);
                    }
                }

                logger.Info("Processed the SPFields.");

                string theCAMLString = null;
                if (theQueryArgument != null)
                {
                    logger.Info("About to create the CAML.");

                    // This decodes escaped quotes, so a query of Status = &quot;Open&quot; reaches
                    // the evaluator as Status = "Open".
                    theQueryArgument = theQueryArgument.Replace("&quot;", "\"");
                    theCAMLString = eval.GenerateCAML(theQueryArgument, spFieldTable);

                    // A null result becomes an empty string, so substitution still runs and the
                    // query gets an empty CAML string.
                    if (theCAMLString == null)
                    {
                        theCAMLString = "";
                    }

                    theCAMLString = ProcessArgumentSubstitutions(theCAMLString, null, false, false, true);

                    logger.Info("Created the CAML.");

                    if (logger.IsDebugEnabled)
                    {
                        logger.Debug("CAML: {0}", theCAMLString);
                    }
                }

                // With no query argument the SPQuery keeps its default query, so the list's items
                // are returned unfiltered.
                SPQuery query = new SPQuery();
                if (theCAMLString != null)
                {
                    query.Query = theCAMLString;
                }

                logger.Info("About to query the SPList.");
                SPListItemCollection items = theList.GetItems(query);
                logger.Info("Queried the SPList.");

                // Now loop through the list items and set the value in the specified column
                foreach (SPListItem item in items)
                {

                    if (logger.IsDebugEnabled)
                    {
                        logger.Debug("About to update the list item with title '{0}' in column '{1}' with the value '{2}'.",
                                                                                SVCoreUtility.GetListItemValueString(item, "Title"),
                                                                                theColumnArgument,
                                                                                theValueArgument);
                    }

                    // The column is found by title in the field table, so a column whose type is
                    // unsupported or absent leaves every item unchanged.
                    EvalSPField theField = (EvalSPField)spFieldTable[theColumnArgument];
                    if (theField != null)
                    {
                        logger.Info("About to convert the object.");
                        // The text value is converted using the field's type name, for example a
                        // field mapped to Double gets the string parsed to that type.
                        Object theConvertedValue = PluginUtil.ConvertObject(theValueArgument, theField.FieldType.Name);
                        logger.Info("Converted the object.");

                        logger.Info("About to update the list item.");
                        item[theColumnArgument] = theConvertedValue;
                        // Each item is saved separately, so items updated before a failure stay
                        // updated.
                        item.Update();
                        logger.Info("Updated the list item.");
                    }
                }
                }
                
            });

            // Return true to avoid problems in the workflow
            trace_logger.Exiting();
            return true;
        }

    }
}
