/*
 * Renders a SharePoint multi-choice field as an HTML form row of checkboxes, checks posted form
 * keys when the field is required, and turns posted checkboxes back into one stored value.
 * GetMarkup reads the stored value under the field's internal name, splits it on ";#" and checks
 * each matching choice; any left-over text goes into an optional fill-in box. The form posts keys
 * built from an "svform_" root plus "_SVCheckBox_" and an index. Validate and Marshall read those
 * keys back, and Marshall writes the joined ";#" string under the internal name, the same key
 * GetMarkup reads.
 */
using System;
using System.Collections;
using System.Reflection;
using System.Resources;
using System.Text;
using ZenteVex.Core;
using ZenteVex.SVCore;

namespace ZenteVex.SharePoint.Impl
{

    /// 
    /// Provide the HTML for a choice field.
    /// 
    public class SharePointFieldFormElementMultiChoiceImpl : SharePointFieldFormElementCommon, ISharePointFieldFormElement
    {
        /// <summary>
        /// Shared resource lookup for the required-field message and the fill-in label, using the
        /// same base name as the read-only element.
        /// </summary>
        private static ResourceManager rm = new ResourceManager("ZenteVex.ZenteVex", Assembly.GetExecutingAssembly());
        /// <summary>
        /// Loggers are named from the declaring type, and the "Trace." and "Timer." prefixes keep
        /// entry and exit tracing apart from ordinary logging.
        /// </summary>
        private static SVLogger logger = SVLogManager.GetLogger(MethodInfo.GetCurrentMethod().DeclaringType.ToString());
        private static SVLogger trace_logger = SVLogManager.GetLogger("Trace." + MethodInfo.GetCurrentMethod().DeclaringType.ToString());
        private static SVLogger timer_logger = SVLogManager.GetLogger("Timer." + MethodInfo.GetCurrentMethod().DeclaringType.ToString());
        /// <summary>
        /// Extra markup written into the value cell right after the choice table. Only the
        /// two-argument constructor sets it, and null or empty adds nothing.
        /// </summary>
        private String auxiliary;

        public SharePointFieldFormElementMultiChoiceImpl(Microsoft.SharePoint.SPField theField)
            : base(theField)
        {
        }

        public SharePointFieldFormElementMultiChoiceImpl(Microsoft.SharePoint.SPField theField, String theAuxiliary)
            : base(theField)
        {
            auxiliary = theAuxiliary;
        }

        /// <summary>
        /// Returns null when the field passes, or a localized required-field message built from the
        /// field title. Only required fields are checked.
        /// </summary>
        public String Validate(ZenteVex.Core.IKeyValuePairCollection h)
        {
            trace_logger.Entering();

            Microsoft.SharePoint.SPFieldMultiChoice theField = (Microsoft.SharePoint.SPFieldMultiChoice) Field;

            String theKey = null;

            if(Field.Required) 
            {
                bool requiredError = true;
                // This is the same root GetMarkup uses for input names, so the keys checked here
                // are the ones the rendered form posts.
                String theChoiceroot = "svform_" + InternalName;
                
                // Look for an exact match.
                String theValue = h.GetValue(theChoiceroot);
                
                // An empty exact value counts as missing, so the prefix scan below runs.
                if(theValue == null ||theValue.Length == 0) 
                {
                    // Didn't find exact match, so look for a <field name>_SVCheckBox_?? match.
                    foreach(String theKeyValue in h.GetKeys())
                    {
                        // Any key that begins with the root and an underscore qualifies. That
                        // covers both the checkbox keys and the fill-in text key, so non-empty
                        // fill-in text alone satisfies the rule. Example: with root
                        // "svform_Color", a posted "svform_Color_SVCheckBox_1" = "on" clears the
                        // error.
                        if(theKeyValue.StartsWith(theChoiceroot + "_"))
                        {
                            theValue = h.GetValue(theKeyValue);                                
                            if(theValue != null && theValue.Length > 0) 
                            {
                                // If you found it, it's no longer required.
                                requiredError = false;
                                break;
                            }
                        }
                    }
                }
                else 
                {
                    // Found exact match.
                    requiredError = false;
                }
                
                if(requiredError)
                {
                    // The resource text is a format string that takes the field title as its
                    // single argument.
                    theKey = String.Format(rm.GetString("SharePoint.Impl.SharePointField.Required"),Field.Title);
                }
            }

            if(logger.IsDebugEnabled)
            {
                logger.Debug("Return: {0}", theKey);
            }

            trace_logger.Exiting();
            return theKey;
        }

        /// <summary>
        /// Builds one table row with two cells. The label cell holds the display name, plus " *" in
        /// a validation span when the field is required. The value cell holds a nested table with
        /// one checkbox row per choice, then an optional fill-in row. A script line after the row
        /// maps the field title to the input root.
        /// </summary>
        public String GetMarkup(ZenteVex.Core.IKeyValuePairCollection h)
        {
            trace_logger.Entering();

            if(logger.IsDebugEnabled)
            {
                logger.Debug("Field Name: {0}", Name);
                logger.Debug("Key Value Pair Collection: {0}", LogUtility.GetString(h));
            }

            using(System.IO.StringWriter theStringWriter = new System.IO.StringWriter()) {
                System.Web.UI.HtmlTextWriter theHTMLTextWriter = new System.Web.UI.HtmlTextWriter(theStringWriter); 

                theHTMLTextWriter.RenderBeginTag(System.Web.UI.HtmlTextWriterTag.Tr);
                // AddAttribute calls attach to the next RenderBeginTag, so each group of
                // attributes must sit directly before the tag it belongs to.
                theHTMLTextWriter.AddAttribute(System.Web.UI.HtmlTextWriterAttribute.Nowrap, "true");
                theHTMLTextWriter.AddAttribute(System.Web.UI.HtmlTextWriterAttribute.Valign, "top");
                theHTMLTextWriter.AddAttribute(System.Web.UI.HtmlTextWriterAttribute.Width, "190px");
                theHTMLTextWriter.AddAttribute(System.Web.UI.HtmlTextWriterAttribute.Class, "ms-formlabel");
                theHTMLTextWriter.RenderBeginTag(System.Web.UI.HtmlTextWriterTag.Td);

                theHTMLTextWriter.AddAttribute(System.Web.UI.HtmlTextWriterAttribute.Class, "ms-standardheader");
                theHTMLTextWriter.RenderBeginTag(System.Web.UI.HtmlTextWriterTag.H3);
                theHTMLTextWriter.RenderBeginTag(System.Web.UI.HtmlTextWriterTag.Nobr);
                theHTMLTextWriter.Write(Name);

                if(Field.Required)
                {
                    theHTMLTextWriter.AddAttribute(System.Web.UI.HtmlTextWriterAttribute.Class, "ms-formvalidation");
                    theHTMLTextWriter.RenderBeginTag(System.Web.UI.HtmlTextWriterTag.Span);
                    theHTMLTextWriter.Write(" *");
                    theHTMLTextWriter.RenderEndTag();
                }

                // These close Nobr, H3 and the label Td in that order. The Tr stays open for the
                // value cell.
                theHTMLTextWriter.RenderEndTag();
                theHTMLTextWriter.RenderEndTag();
                theHTMLTextWriter.RenderEndTag();
                theHTMLTextWriter.AddAttribute(System.Web.UI.HtmlTextWriterAttribute.Valign, "top");
                theHTMLTextWriter.AddAttribute(System.Web.UI.HtmlTextWriterAttribute.Width, "400px");
                theHTMLTextWriter.AddAttribute(System.Web.UI.HtmlTextWriterAttribute.Class, "ms-formbody");
                theHTMLTextWriter.RenderBeginTag(System.Web.UI.HtmlTextWriterTag.Td);
                theHTMLTextWriter.RenderBeginTag(System.Web.UI.HtmlTextWriterTag.Span);

                String theChoiceroot = "svform_" + InternalName;

                if(logger.IsDebugEnabled)
                {
                    logger.Debug("ID: {0}", theChoiceroot);
                }

                Microsoft.SharePoint.SPFieldMultiChoice theField = (Microsoft.SharePoint.SPFieldMultiChoice) Field;
                
                if(logger.IsDebugEnabled)
                {
                    logger.Debug("Schema XML: {0}", theField.SchemaXml);
                }
                
                String theValue;
                
                // The stored value is read under the plain internal name, which is the key
                // Marshall writes, not the svform_ key the inputs post. With no entry, the field's
                // default is used.
                if(h.GetValue(Field.InternalName) != null)
                {
                    theValue = h.GetValue(Field.InternalName).ToString();
                }
                else
                {
                    theValue = theField.DefaultValue;
                }
                
                if(logger.IsDebugEnabled)
                {
                    logger.Debug("Value: {0}", theValue);
                }

                theValue = SVUtility.SafeToString(theValue);

                theHTMLTextWriter.AddAttribute(System.Web.UI.HtmlTextWriterAttribute.Cellpadding, "0");
                theHTMLTextWriter.AddAttribute(System.Web.UI.HtmlTextWriterAttribute.Cellspacing, "1");
                theHTMLTextWriter.RenderBeginTag(System.Web.UI.HtmlTextWriterTag.Table);

                Microsoft.SharePoint.SPFieldMultiChoice f = (Microsoft.SharePoint.SPFieldMultiChoice)Field;
                System.Collections.Specialized.StringCollection theChoices = f.Choices;
                int theChoiceCount = 0;
                // Holds the parsed stored values. Matched choices are removed as they render, so
                // whatever remains afterwards is treated as fill-in text.
                ArrayList theSelectedValues = new ArrayList();

                // When the field has no choice list, the stored value is not parsed, this list
                // stays empty and the fill-in index stays 0.
                if(theChoices != null)
                {
                    logger.Info("String collection is non-null.");

                    logger.Info("About to get the selected values.");

                    // Splits the ";#"-delimited value. A leading delimiter is dropped rather than
                    // producing an empty entry, so empty segments never get in. Example:
                    // ";#Red;#Blue;#" becomes "Red;#Blue;#", adds Red, then Blue, and leaves "",
                    // which the check below does not add.
                    while(theValue.IndexOf(";#") >= 0) 
                    {
                        if(theValue.StartsWith(";#")) 
                        {
                            theValue = theValue.Substring(2);
                        }
                        else 
                        {
                            int theIndex = theValue.IndexOf(";#");
                            String theChoice = theValue.Substring(0,theIndex);
                            theValue = theValue.Substring(theIndex + 2);
                            theSelectedValues.Add(theChoice);
                        }
                    }
                    
                    // Text after the last delimiter, such as "Blue" in "Red;#Blue" from Marshall,
                    // is only added here.
                    if(theValue != null &&theValue.Length > 0)
                    {
                        theSelectedValues.Add(theValue);
                    }
                    
                    logger.Info("Got the selected values.");

                    logger.Info("About to process the string collection.");

                    // This index is one past the last choice and is reserved for the fill-in
                    // checkbox. With three choices, the boxes are _SVCheckBox_0 to _2, the fill-in
                    // box is _3, and its text input uses _4.
                    theChoiceCount = theChoices.Count;

                    for(int i = 0; i < theChoices.Count; i++)
                    {
                        theHTMLTextWriter.RenderBeginTag(System.Web.UI.HtmlTextWriterTag.Tr);
                        theHTMLTextWriter.RenderBeginTag(System.Web.UI.HtmlTextWriterTag.Td);
                        // These attributes go on the Span begun below, not on the Td that is
                        // already open.
                        theHTMLTextWriter.AddAttribute(System.Web.UI.HtmlTextWriterAttribute.Class, "ms-RadioText");
                        theHTMLTextWriter.AddAttribute(System.Web.UI.HtmlTextWriterAttribute.Title, theChoices[i]);

                        theHTMLTextWriter.RenderBeginTag(System.Web.UI.HtmlTextWriterTag.Span);

                        // Id and name carry the choice index, which Marshall maps back to
                        // theChoices[i]. No value attribute is written, so a checked box posts the
                        // HTML default "on", which Marshall tests for.
                        theHTMLTextWriter.AddAttribute(System.Web.UI.HtmlTextWriterAttribute.Id, theChoiceroot + "_SVCheckBox_" + i);
                        theHTMLTextWriter.AddAttribute(System.Web.UI.HtmlTextWriterAttribute.Type, "checkbox");
                        theHTMLTextWriter.AddAttribute(System.Web.UI.HtmlTextWriterAttribute.Name, theChoiceroot + "_SVCheckBox_" + i);
                        theHTMLTextWriter.AddAttribute("SVFieldValue", theChoices[i]); 

                        // Only one occurrence is removed per match, so a value listed twice in the
                        // stored string leaves a copy behind that then counts as fill-in text.
                        int theIndex = theSelectedValues.IndexOf(theChoices[i]);

                        if(theIndex != -1) 
                        {
                            theHTMLTextWriter.AddAttribute(System.Web.UI.HtmlTextWriterAttribute.Checked, "checked");
                            theSelectedValues.RemoveAt(theIndex);
                        }

                        theHTMLTextWriter.RenderBeginTag(System.Web.UI.HtmlTextWriterTag.Input);
                        theHTMLTextWriter.RenderEndTag();
                        theHTMLTextWriter.Write(theChoices[i]);

                        theHTMLTextWriter.RenderEndTag();
                        theHTMLTextWriter.RenderEndTag();
                        theHTMLTextWriter.RenderEndTag();
                    }
                    logger.Info("Processed the string collection.");
                }

                // The fill-in row is rendered even when the choice list is null, and then it uses
                // index 0.
                if(theField.FillInChoice) 
                {
                    logger.Info("Fill in choices are allowed.");
                    logger.Info("About to process fill in choices.");

                    theHTMLTextWriter.RenderBeginTag(System.Web.UI.HtmlTextWriterTag.Tr);
                    theHTMLTextWriter.RenderBeginTag(System.Web.UI.HtmlTextWriterTag.Td);
                    theHTMLTextWriter.AddAttribute(System.Web.UI.HtmlTextWriterAttribute.Class, "ms-RadioText");
                    theHTMLTextWriter.AddAttribute(System.Web.UI.HtmlTextWriterAttribute.Title, rm.GetString("SharePoint.Impl.SharePointField.FillInChoice"));

                    theHTMLTextWriter.RenderBeginTag(System.Web.UI.HtmlTextWriterTag.Span);
                    theHTMLTextWriter.AddAttribute(System.Web.UI.HtmlTextWriterAttribute.Id, theChoiceroot + "_SVCheckBox_" + theChoiceCount);
                    theHTMLTextWriter.AddAttribute(System.Web.UI.HtmlTextWriterAttribute.Type, "checkbox");
                    theHTMLTextWriter.AddAttribute(System.Web.UI.HtmlTextWriterAttribute.Name, theChoiceroot + "_SVCheckBox_" + theChoiceCount);

                    // Left-over values mean the stored value held text outside the choice list, so
                    // the fill-in box starts checked.
                    if(theSelectedValues.Count > 0) 
                    {
                        theHTMLTextWriter.AddAttribute(System.Web.UI.HtmlTextWriterAttribute.Checked, "checked");
                    }

                    theHTMLTextWriter.RenderBeginTag(System.Web.UI.HtmlTextWriterTag.Input);
                    theHTMLTextWriter.RenderEndTag();
                    theHTMLTextWriter.Write(rm.GetString("SharePoint.Impl.SharePointField.FillInChoice"));
                    theHTMLTextWriter.RenderEndTag();
                    theHTMLTextWriter.RenderEndTag();
                    theHTMLTextWriter.RenderEndTag();

                    theHTMLTextWriter.RenderBeginTag(System.Web.UI.HtmlTextWriterTag.Tr);
                    theHTMLTextWriter.RenderBeginTag(System.Web.UI.HtmlTextWriterTag.Td);
                    // Three non-breaking spaces indent the text box under the fill-in checkbox.
                    theHTMLTextWriter.Write("&nbsp;");
                    theHTMLTextWriter.Write("&nbsp;");
                    theHTMLTextWriter.Write("&nbsp;");

                    // These handlers sit on the span that wraps the text input and check the
                    // fill-in box by its id. Marshall reads the text only when that box posts
                    // "on".
                    theHTMLTextWriter.AddAttribute(System.Web.UI.HtmlTextWriterAttribute.Onclick, "javascript:document.getElementById('" + theChoiceroot + "_SVCheckBox_" + theChoiceCount + "').checked = true");
                    theHTMLTextWriter.AddAttribute("onfocus", "javascript:document.getElementById('" + theChoiceroot + "_SVCheckBox_" + theChoiceCount + "').checked = true");
                    theHTMLTextWriter.AddAttribute("onkeypress", "javascript:document.getElementById('" + theChoiceroot + "_SVCheckBox_" + theChoiceCount + "').checked = true");
                    theHTMLTextWriter.AddAttribute(System.Web.UI.HtmlTextWriterAttribute.Class, "ms-RadioText");
                    theHTMLTextWriter.AddAttribute(System.Web.UI.HtmlTextWriterAttribute.Title, rm.GetString("SharePoint.Impl.SharePointField.FillInChoice"));

                    theHTMLTextWriter.RenderBeginTag(System.Web.UI.HtmlTextWriterTag.Span);
                    // The text input is named root_ plus count+1, without the _SVCheckBox_ part,
                    // so it cannot clash with a checkbox key. Validate's prefix scan still picks
                    // it up.
                    theHTMLTextWriter.AddAttribute(System.Web.UI.HtmlTextWriterAttribute.Id, theChoiceroot + "_" + (theChoiceCount + 1));
                    theHTMLTextWriter.AddAttribute(System.Web.UI.HtmlTextWriterAttribute.Type, "text");
                    theHTMLTextWriter.AddAttribute(System.Web.UI.HtmlTextWriterAttribute.Maxlength, "255");
                    theHTMLTextWriter.AddAttribute(System.Web.UI.HtmlTextWriterAttribute.Name, theChoiceroot + "_" + (theChoiceCount + 1));

                    if(theSelectedValues.Count > 0) 
                    {
                        // Only the first left-over value is shown; any further leftovers are not
                        // rendered.
                        theHTMLTextWriter.AddAttribute(System.Web.UI.HtmlTextWriterAttribute.Value, (String)theSelectedValues[0]);
                    }

                    theHTMLTextWriter.RenderBeginTag(System.Web.UI.HtmlTextWriterTag.Input);
                    theHTMLTextWriter.RenderEndTag();
                    theHTMLTextWriter.RenderEndTag();
                    theHTMLTextWriter.RenderEndTag();
                    theHTMLTextWriter.RenderEndTag();
                    logger.Info("Processed fill in choices.");
                }
                
                // Closes the choice table, so the auxiliary markup lands inside the value cell's
                // span, after the table.
                theHTMLTextWriter.RenderEndTag();
                if(auxiliary != null && auxiliary.Length > 0)
                {
                    theHTMLTextWriter.Write(auxiliary);
                }
                // These close the span, the value Td and the row.
                theHTMLTextWriter.RenderEndTag();
                theHTMLTextWriter.RenderEndTag();
                theHTMLTextWriter.RenderEndTag();

                theHTMLTextWriter.AddAttribute("language", "javascript");
                theHTMLTextWriter.RenderBeginTag(System.Web.UI.HtmlTextWriterTag.Script);
                // Registers the input root under the field title in a page-level SVFormFieldMap
                // object, which must already exist when this script runs.
                theHTMLTextWriter.Write("SVFormFieldMap['" + Field.Title + "'] = '" + theChoiceroot + "';");
                theHTMLTextWriter.RenderEndTag();

                theStringWriter.Close();
                String theReturn = theStringWriter.ToString();
                
                if(logger.IsDebugEnabled)
                {
                    logger.Debug("Return: {0}", theReturn);
                }

                trace_logger.Exiting();
                return theReturn;
            }
        }

        /// <summary>
        /// Renders against an empty collection, so no posted or stored value is supplied.
        /// </summary>
        public String GetMarkup()
        {
            return GetMarkup(new KeyValuePairCollectionHashtableImpl(new Hashtable()));
        }

        /// <summary>
        /// Rebuilds the stored value from posted form keys and appends one pair under the field's
        /// internal name to the list. Checked choices are joined with ";#" in choice order,
        /// followed by the fill-in text if its box is on. Example: choices Red, Green, Blue, with
        /// boxes 0 and 2 "on" and fill-in "Teal" checked, give "Red;#Blue;#Teal".
        /// </summary>
        public override void Marshall(IKeyValuePairCollection theKeyValuePairs,IList theKeyValuePairList)
        {
            trace_logger.Entering();

            Microsoft.SharePoint.SPFieldMultiChoice theField = (Microsoft.SharePoint.SPFieldMultiChoice) Field;
            String theChoiceroot = "svform_" + Field.InternalName;
            System.Collections.Specialized.StringCollection theChoices = theField.Choices;
            bool foundValues = false;
            System.IO.StringWriter theStringWriter = new System.IO.StringWriter();
            bool needDelimiter = false;

            // Without a choice list, nothing is marshalled, not even fill-in text.
            if(theChoices != null)
            {
                String theValue;

                for(int i = 0; i < theChoices.Count; i++)
                {
                    theValue = theKeyValuePairs.GetValue(theChoiceroot + "_SVCheckBox_" + i);

                    // Any present key, checked or not, marks this field as posted. Browsers
                    // normally omit unchecked boxes, so when no box is checked no key appears and
                    // no pair is added.
                    if(theValue != null)
                    {
                        foundValues = true;
                    }

                    if("on".Equals(theValue))
                    {
                        theValue = theChoices[i];

                        // needDelimiter puts ";#" only between entries, never in front of the
                        // first.
                        if(needDelimiter)
                        {
                            theStringWriter.Write(";#");
                        }
                        theStringWriter.Write(theValue);
                        needDelimiter = true;
                    }
                }

                // The fill-in box sits at index Count, one past the last choice, matching
                // GetMarkup.
                theValue = theKeyValuePairs.GetValue(theChoiceroot + "_SVCheckBox_" + theChoices.Count);

                if(theValue != null)
                {
                    foundValues = true;
                }

                if("on".Equals(theValue))
                {
                    // The text comes from the root_ plus Count+1 key and is written as posted,
                    // without checking it against the choices.
                    theValue = theKeyValuePairs.GetValue(theChoiceroot + "_" + (theChoices.Count+1));

                    if(needDelimiter)
                    {
                        theStringWriter.Write(";#");
                    }
                    theStringWriter.Write(theValue);
                }
                theStringWriter.Close();

                // When none of the checkbox keys was posted, the field is left out of the list
                // rather than set to empty.
                if(foundValues)
                {
                    Model.SVKeyValuePair theKeyValuePair = new Model.SVKeyValuePair(Field.InternalName, theStringWriter.ToString());
                    theKeyValuePairList.Add(theKeyValuePair);
                }
            }
            trace_logger.Exiting();
        }
    }
}
