/*
 * Applies a hashtable of field names and string values to a SharePoint list item, writing only the
 * fields whose value differs from what the item already holds. Each incoming string is first
 * adjusted to its field's type: multi-user values get ';#' separators, and radio-button choices
 * given as 'SVIndex_<n>' become the choice text. DateTime values are compared as sortable text
 * with a trailing 'Z' and parsed back before being stored. The item is saved with a single Update
 * call after every field has been processed, and only if at least one field changed.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using System.Text;
using Microsoft.SharePoint;
using System.Collections.Specialized;

using ZenteVex.SVCore;
using ZenteVex.WorkFlow;

using ZenteVex.Core;
using ZenteVex.View;

namespace ZenteVex.SharePoint.Impl
{
	public class FieldProcessor
	{
        /// <summary>
        /// The loggers are named after the declaring type, and the trace and timer loggers add a
        /// 'Trace.' or 'Timer.' prefix, giving three separately named logger categories.
        /// </summary>
        private static SVLogger logger = SVLogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType.ToString());
        private static SVLogger trace_logger = SVLogManager.GetLogger("Trace." + MethodBase.GetCurrentMethod().DeclaringType.ToString());
        private static SVLogger timer_logger = SVLogManager.GetLogger("Timer." + MethodBase.GetCurrentMethod().DeclaringType.ToString());

        /// <summary>
        /// Every value in theFields is cast to string, so any non-string, non-null value throws
        /// InvalidCastException. Assignments go to theListItem in memory, and the single Update
        /// after the loop persists them. If the loop throws, fields assigned earlier stay unsaved.
        /// </summary>
        public static void ProcessFieldValues(Hashtable theFields, SPListItem theListItem)
        {
            trace_logger.Entering();
            // The item and schema XML are read only inside this guard, so they are never fetched
            // when debug logging is off.
            if (logger.IsDebugEnabled)
            {
                logger.Debug("Fields Hashtable: {0}", LogUtility.GetString(theFields));
                logger.Debug("List item XML: {0}", theListItem.Xml);
                logger.Debug("List Schema XML: {0}", theListItem.ParentList.SchemaXml);
            }
            // Set when any field is written; it decides whether Update runs after the loop.
            bool theNeedsUpdate = false;
            foreach (string theFieldName in theFields.Keys)
            {
                if (logger.IsDebugEnabled)
                {
                    logger.Debug("Field Name: {0}", theFieldName);
                }

                logger.Info("About to get the SPField.");
                SPField theField = theListItem.Fields.GetField(theFieldName);
                logger.Info("Got the SPField.");
                SPFieldType theFieldType = theField.Type;
                if (logger.IsDebugEnabled)
                {
                    logger.Debug("Processing field with name '{0}' with type '{1}'.", theField.Title, theFieldType.ToString());
                }

                // Get the old value for the item from SharePoint.
                string theOldValue = null;
                // A null stored value leaves theOldValue null, so an incoming empty string still
                // counts as a change (null != "") and the field is written back as null.
                if (theListItem[theFieldName] != null)
                {
                    // Get the SharePoint format for the data if DateTime.
                    if (theFieldType == SPFieldType.DateTime)
                    {
                        // Stored dates are rendered in the sortable 's' layout plus 'Z'
                        // (yyyy-MM-ddTHH:mm:ssZ) so they can be compared as text with incoming
                        // values in that layout. An incoming value without the 'Z', or in another
                        // layout, therefore counts as changed.
                        theOldValue = ((DateTime)theListItem[theFieldName]).ToString("s") + "Z";
                    }
                    else
                    {
                        theOldValue = theListItem[theFieldName].ToString();
                    }
                }
                if (logger.IsDebugEnabled)
                {
                    logger.Debug("The old value for the field is: {0}", theOldValue);
                }
                // Null values pass through as null and skip the type-specific rewriting below.
                string theNewValue = (string) theFields[theFieldName];

                if (theField.TypeAsString == "UserMulti")
                {
                    if (theNewValue != null)
                    {
                        // Comma-separated users become the ';#' delimited form, e.g. 'a,b' becomes
                        // 'a;#b'.
                        theNewValue = theNewValue.Replace(",", ";#");
                    }
                }
                else if (theField.TypeAsString == "Choice")
                {
                    SPFieldChoice theChoiceField = (SPFieldChoice) theField;
                    StringCollection theChoices = theChoiceField.Choices;
                    // Index translation applies only to non-empty values of choice fields edited
                    // as radio buttons. Other choice formats pass through unchanged.
                    if (theNewValue != null && theNewValue.Length > 0 &&
	                        theChoiceField.EditFormat == SPChoiceFormatType.RadioButtons)
                    {
                        try
                        {
                            // 'SVIndex_2' loses its 8-character prefix to become '2' and, if the
                            // field has at least three choices, becomes Choices[2]. An index
                            // outside 0..Count-1 leaves the value as '2'.
                            if (theNewValue.StartsWith("SVIndex_"))
                            {
                                theNewValue = theNewValue.Substring(8);
                                Int32 theIndex = Convert.ToInt32(theNewValue);
                                if (theIndex >= 0 && theIndex < theChoices.Count)
                                {
                                    theNewValue = theChoices[theIndex];
                                }
                            }
                        }
                        catch (FormatException theException)
                        {
                            // If the text after the prefix is not numeric, Convert throws
                            // FormatException. The value then stays as that stripped text and is
                            // processed like any other string.
                            logger.Info("Exception thrown (possibly due to a fill-in choice - continuing): {0}", 
                                        theException.ToString());
                        }
                    }
                }

                if (logger.IsDebugEnabled)
                {
                    logger.Debug("The new value for the field is: {0}", theNewValue);
                }

                // If they don't match, then we need to update.
                if (theOldValue != theNewValue)
                {
                    logger.Info("The old and new values do not match.");
                    if (theFieldType == SPFieldType.DateTime)
                    {
                        // An empty string clears the date. Otherwise one trailing 'Z' is removed
                        // before DateTime.Parse, which then reads the text with the current
                        // culture and returns a value not marked as UTC. Text that cannot be
                        // parsed throws FormatException out of the method.
                        if (theNewValue != null && theNewValue.Length == 0)
                        {
                            theNewValue = null;
                        }
                        if (theNewValue != null)
                        {
                            if (theNewValue.EndsWith("Z"))
                            {
                                theNewValue = theNewValue.Substring(0, theNewValue.Length - 1);
                            }
                            theListItem[theFieldName] = DateTime.Parse(theNewValue);
                        }
                        else
                        {
                            theListItem[theFieldName] = null;
                        }
                    }
                    else
                    {
                        // Non-date fields store the string as is, with empty strings turned into
                        // null so a cleared value is written as null rather than "".
                        if (theNewValue != null && theNewValue.Length == 0)
                        {
                            theNewValue = null;
                        }
                        theListItem[theFieldName] = theNewValue;
                    }
                    theNeedsUpdate = true;
                }
            }
            // If nothing changed, then we don't need to do the update.
            if (theNeedsUpdate)
            {
                logger.Info("About to update the list.");
                // One Update writes every changed field together; nothing is saved when all values
                // matched.
                theListItem.Update();
                logger.Info("Updated the list.");

                if (logger.IsDebugEnabled)
                {
                    // '_ModerationStatus' is read after the save, for the debug log only.
                    logger.Debug("Moderation Status: " + theListItem["_ModerationStatus"]);
                }
            }

            trace_logger.Exiting();
        }
	}
}
