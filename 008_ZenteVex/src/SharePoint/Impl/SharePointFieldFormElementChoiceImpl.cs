/*
 * Renders, checks and reads back one SharePoint Choice field as HTML form inputs. GetMarkup writes
 * a table row with a label cell and a value cell holding either a select list (Dropdown edit
 * format) or a table of radio buttons. Both layouts add a fill-in radio and text box when the
 * field allows fill-in choices. It ends with a script line that maps the field's title to its base
 * input name in SVFormFieldMap. The input names it writes must match what Validate and Marshall
 * read from the posted pairs, so all three must change together. The dropdown uses
 * svform_<InternalName> plus svformaux_<InternalName>_FillInButton and _FillInValue; the radio
 * layout uses svform_<InternalName>_RadioButtons and svform_<InternalName>_FillInValue. Marshall
 * turns a radio value such as "SVIndex_n" back into the nth choice text and emits one pair keyed
 * by the bare InternalName. That is the same key GetMarkup reads, so marshalled pairs can be fed
 * back to show the form again.
 */
using System;
using System.IO;
using System.Collections;
using System.Resources;
using System.Reflection;
using System.Collections.Specialized;
using System.Web;
using System.Web.UI;

using Microsoft.SharePoint;

using ZenteVex.Core;
using ZenteVex.SVCore;
using ZenteVex.Model;

namespace ZenteVex.SharePoint.Impl
{
    /// <summary>
    /// <para>
    /// The canonical HTML value format for a radio button choice type:
    /// &lt;TR&gt;&lt;TD&gt;
    /// &lt;span class="ms-RadioText"&gt;
    /// &lt;input id="svform_TheName_SVRadioButton_0" name="svform_TheName_RadioButtons" value="SVIndex_0" type="radio"&gt;t1
    /// &lt;/span&gt;&lt;/TD&gt;&lt;/TR&gt;&lt;TR&gt;&lt;TD&gt;
    /// &lt;span class="ms-RadioText"&gt;
    /// &lt;input id="svform_TheName_SVRadioButton_1" name="svform_TheName_RadioButtons" value="SVIndex_1" type="radio"&gt;t2
    /// &lt;/span&gt;&lt;/TD&gt;&lt;/TR&gt;&lt;TR&gt;&lt;TD&gt;
    /// &lt;span class="ms-RadioText"&gt;
    /// &lt;input id="svform_TheName_SVRadioButton_2" name="svform_TheName_RadioButtons" value="SVIndex_2" type="radio"&gt;t3
    /// &lt;/span&gt;&lt;/TD&gt;&lt;/TR&gt;&lt;TR&gt;&lt;TD&gt;
    /// &lt;span class="ms-RadioText"&gt;
    /// &lt;input id="svform_TheName_FillInButtonId" name="svform_TheName_RadioButtons" value="FillInButton" type="radio"&gt;Specify your own value:&lt;br&gt;&amp;nbsp;&amp;nbsp;
    /// &lt;input name="svform_TheName_FillInValue" type="text" maxlength="255" 
    ///     onkeypress="javascript:document.getElementById('svform_TheName_FillInButtonId').checked = true"&gt;
    /// &lt;/span&gt;
    /// &lt;/TD&gt;&lt;/TR&gt;
    /// </para>
    /// <para>
    /// The canonical HTML value format for a dropdown choice type (not fill in):
    /// &lt;select name="svform_TheName"&gt;
    /// &lt;option value="t1"&gt;t1&lt;/option&gt;
    /// &lt;option value="t2"&gt;t2&lt;/option&gt;
    /// &lt;option value="t3"&gt;t3&lt;/option&gt;
    /// &lt;/select&gt;
    /// </para>
    /// <para>
    /// The canonical HTML value format for a dropdown choice type (fill in):
    /// &lt;input name="svformaux_TheName_FillInButton" value="DropDownButton" type="radio"&gt;
    /// &lt;select name="svform_TheName"&gt;
    /// &lt;option value="t1"&gt;t1&lt;/option&gt;
    /// &lt;option value="t2"&gt;t2&lt;/option&gt;
    /// &lt;option value="t3"&gt;t3&lt;/option&gt;
    /// &lt;/select&gt;&lt;br&gt;
    /// &lt;input name="svformaux_TheName_FillInButton" value="FillInButton" type="radio"&gt;Specify your own value:&lt;br&gt;&amp;nbsp;&amp;nbsp;
    /// &lt;input name="svformaux_TheName_FillInValue" type="text" maxlength="255"&gt;
    /// </para>
    /// </summary>
    /// <seealso cref="SharePointFieldFormElementFactory"/>
    /// <seealso cref="ISharePointFieldFormElement"/>
    /// <seealso cref="SharePointFieldFormElementCommon"/>
    public class SharePointFieldFormElementChoiceImpl : SharePointFieldFormElementCommon, ISharePointFieldFormElement
    {
        private static SVLogger logger = SVLogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType.ToString());
        private static SVLogger trace_logger = SVLogManager.GetLogger("Trace." + MethodBase.GetCurrentMethod().DeclaringType.ToString());
        private static SVLogger timer_logger = SVLogManager.GetLogger("Timer." + MethodBase.GetCurrentMethod().DeclaringType.ToString());
        /// <summary>
        /// Supplies the localized required-field message and the fill-in label text used below.
        /// </summary>
        private static ResourceManager rm = new ResourceManager("ZenteVex.ZenteVex", Assembly.GetExecutingAssembly());

        /// <summary>
        /// Text written under the inputs. It stays null when the one-argument constructor is used,
        /// so every use checks for null and empty.
        /// </summary>
        private string auxiliary;

        /// <summary>
        /// </summary>
        /// <param name="theField"></param>
        public SharePointFieldFormElementChoiceImpl(SPField theField)
            : base(theField)
        {
        }


        /// <summary>
        /// </summary>
        /// <param name="theField"></param>
        /// <param name="theAuxiliary"></param>
        public SharePointFieldFormElementChoiceImpl(SPField theField, string theAuxiliary)
            : base(theField)
        {
            auxiliary = theAuxiliary;
        }

        /// <summary>
        /// A required choice passes if any one of three submitted keys is non-empty: the dropdown
        /// select, the dropdown fill-in text, or the radio-button group. When the radio layout's
        /// fill-in button is chosen, its text box must also be non-empty.
        /// </summary>
        public string Validate(IKeyValuePairCollection theKeyValuePairs)
        {
            trace_logger.Entering();

            // Throws InvalidCastException if the field is not an SPFieldChoice.
            SPFieldChoice field = (SPFieldChoice)this.Field;

            string theError = null;

            if (field.Required)
            {
                // The three keys are tried in turn, and the first non-empty one settles the check.
                // For the dropdown layout, the select's value alone is enough, whichever radio
                // button accompanies it.
                string fldName = "svform_" + this.InternalName;
                string val = theKeyValuePairs.GetValue(fldName);
                if (val == null || val.Length == 0)
                {
                    string fldNameAux = "svformaux_" + this.InternalName;
                    val = theKeyValuePairs.GetValue(fldNameAux + "_FillInValue");
                    if (val == null || val.Length == 0)
                    {
                        val = theKeyValuePairs.GetValue(fldName + "_RadioButtons");
                        // Choosing the radio fill-in option swaps the checked value for the text
                        // box contents. A checked fill-in button with an empty box therefore still
                        // fails.
                        if (val == "FillInButton")
                            val = theKeyValuePairs.GetValue(fldName + "_FillInValue");
                        if (val == null || val.Length == 0)
                        {
                            // The message is formatted with the field's display Title. Null rather
                            // than "" is returned when the check passes.
                            theError = String.Format(
                                rm.GetString("SharePoint.Impl.SharePointField.Required"),
                                this.Field.Title);
                        }
                    }
                }
            }

            if (logger.IsDebugEnabled)
                logger.Debug("Return: {0}", theError);

            trace_logger.Exiting();

            return theError;
        }

        public string GetMarkup(IKeyValuePairCollection theKeyValuePairs)
        {
            trace_logger.Entering();

            if (logger.IsDebugEnabled)
            {
                logger.Debug("Field Name: {0}", this.Name);
                logger.Debug("Key Value Pair Collection: {0}", LogUtility.GetString(theKeyValuePairs));
            }

            StringWriter sw = new StringWriter();
            HtmlTextWriter writer = new HtmlTextWriter(sw);

            // Base for every input name and id below. It uses InternalName so names stay stable
            // when the display title changes.
            string baseName = "svform_" + this.InternalName;

            //head table (display name)
            writer.RenderBeginTag(HtmlTextWriterTag.Tr);
            {
                writer.AddAttribute(HtmlTextWriterAttribute.Nowrap, "true");
                writer.AddAttribute(HtmlTextWriterAttribute.Valign, "top");
                writer.AddAttribute(HtmlTextWriterAttribute.Width, "190px");
                writer.AddAttribute(HtmlTextWriterAttribute.Class, "ms-formlabel");
                writer.RenderBeginTag(HtmlTextWriterTag.Td);
                {
                    writer.AddAttribute(HtmlTextWriterAttribute.Class, "ms-standardheader");
                    writer.RenderBeginTag(HtmlTextWriterTag.H3);
                    {
                        writer.RenderBeginTag(HtmlTextWriterTag.Nobr);
                        {
                            writer.WriteEncodedText(this.Name);
                            // Required fields get a " *" marker in a validation-styled span after
                            // the encoded title.
                            if (Field.Required)
                            {
                                writer.AddAttribute(HtmlTextWriterAttribute.Class, "ms-formvalidation");
                                writer.RenderBeginTag(HtmlTextWriterTag.Span); //<SPAN class=ms-formvalidation>
                                {
                                    writer.Write(" *");
                                }
                                writer.RenderEndTag(); //</SPAN>
                            }
                        }
                        writer.RenderEndTag(); //</NOBR>
                    }
                    writer.RenderEndTag(); //H3
                }
                writer.RenderEndTag(); //TD

                //tail table (field value)
                writer.AddAttribute(HtmlTextWriterAttribute.Valign, "top");
                writer.AddAttribute(HtmlTextWriterAttribute.Width, "400px");
                writer.AddAttribute(HtmlTextWriterAttribute.Class, "ms-formbody");
                writer.RenderBeginTag(HtmlTextWriterTag.Td);
                {
                    writer.RenderBeginTag(HtmlTextWriterTag.Span); //<SPAN>
                    {
                        SPFieldChoice fConvert = (SPFieldChoice)this.Field;

                        string val;

                        // Posted or marshalled values are keyed by the bare InternalName. With no
                        // such key the field's DefaultValue is used, which may be null.
                        if (theKeyValuePairs.GetValue(this.InternalName) != null)
                        {
                            val = theKeyValuePairs.GetValue(this.InternalName).ToString();
                        }
                        else
                        {
                            // default value
                            val = fConvert.DefaultValue;
                        }

                        if (logger.IsDebugEnabled)
                        {
                            logger.Debug("Schema XML: {0}", fConvert.SchemaXml);
                            logger.Debug("Value: {0}", val);
                        }

                        // Only the Dropdown edit format gets a select. Every other edit format
                        // takes the radio-button branch.
                        if (fConvert.EditFormat == SPChoiceFormatType.Dropdown) // Dropdown
                        {
                            // Dropdown and/or fill in

                            string auxBaseName = "svformaux_" + this.InternalName;
                            StringCollection sc = ((SPFieldMultiChoice)fConvert).Choices;
                            string[] tempChoices = new string[0];

                            if (sc != null)
                            {
                                // A blank first option is added only when both the current value
                                // and DefaultValue are the empty string, not null. Example:
                                // choices t1, t2, t3 with value "" and default "" give options "",
                                // t1, t2, t3 with "" selected. A null value gives just t1, t2, t3.
                                if (val != null && val.Length == 0 && fConvert.DefaultValue != null && fConvert.DefaultValue.Length == 0)
                                {
                                    tempChoices = new string[sc.Count + 1];
                                    //add blank at the beginning
                                    sc.CopyTo(tempChoices, 1);
                                    tempChoices[0] = "";
                                }
                                else
                                {
                                    tempChoices = new string[sc.Count];
                                    sc.CopyTo(tempChoices, 0);
                                }
                            }

                            // True when the current value is free text that matches none of the
                            // choices.
                            bool isString = false;

                            // Fill-in choice, and this value is not part of original list of choices
                            if (((SPFieldMultiChoice)fConvert).FillInChoice)
                            {
                                isString = true;
                                // Example with choices t1, t2, t3: value "t9" matches nothing, so
                                // isString stays true and the fill-in radio is checked with "t9"
                                // prefilled. Value "t2" matches, so the dropdown radio is checked
                                // instead. A null value matches nothing, but the null checks below
                                // leave neither radio checked.
                                for (int i = 0; i < tempChoices.Length; i++)
                                {
                                    if (tempChoices[i] == val)
                                    {
                                        logger.Info("This value is not a fill-in choice.");
                                        isString = false;
                                        break;
                                    }
                                }
                                // This radio shares its name with the fill-in radio below, so only
                                // one can be checked. Marshall reads that group to choose between
                                // the select and the text box.
                                writer.AddAttribute(HtmlTextWriterAttribute.Id, baseName + "_DropDownButtonId");
                                writer.AddAttribute(HtmlTextWriterAttribute.Name, auxBaseName + "_FillInButton");
                                writer.AddAttribute(HtmlTextWriterAttribute.Value, "DropDownButton");
                                writer.AddAttribute(HtmlTextWriterAttribute.Type, "radio");
                                if (!isString)
                                    writer.AddAttribute(HtmlTextWriterAttribute.Checked, "checked");
                                writer.RenderBeginTag(HtmlTextWriterTag.Input);
                                writer.RenderEndTag();
                            }

                            //Start select

                            //Dropdown choice
                            writer.AddAttribute(HtmlTextWriterAttribute.Class, "ms-RadioText");
                            writer.AddAttribute(HtmlTextWriterAttribute.Title, this.Name);
                            writer.AddAttribute(HtmlTextWriterAttribute.Id, baseName);
                            writer.AddAttribute(HtmlTextWriterAttribute.Name, baseName);
                            // The display title is JavaScript-encoded before it goes into the
                            // quoted script argument.
                            writer.AddAttribute(HtmlTextWriterAttribute.Onchange,
                                "SVFireFormEvents('" + HttpUtility.JavaScriptStringEncode(Field.Title) + "')");
                            if (((SPFieldMultiChoice)fConvert).FillInChoice)
                                writer.AddAttribute("onkeypress", "javascript:document.getElementById('" + baseName + "_DropDownButtonId').checked = true");

                            writer.RenderBeginTag(HtmlTextWriterTag.Select);
                            {
                                //Dropdown choice cont'd...
                                for (int i = 0; i < tempChoices.Length; i++)
                                {
                                    writer.AddAttribute(HtmlTextWriterAttribute.Value, tempChoices[i]);
                                    // Selection needs an exact, case-sensitive string match with
                                    // the current value.
                                    if (val == tempChoices[i])
                                        writer.AddAttribute(HtmlTextWriterAttribute.Selected, "selected");
                                    writer.RenderBeginTag(HtmlTextWriterTag.Option);
                                    writer.WriteEncodedText(tempChoices[i]);
                                    writer.RenderEndTag();
                                }
                            }
                            writer.RenderEndTag(); //</SELECT>

                            if (((SPFieldMultiChoice)fConvert).FillInChoice)
                            {
                                writer.WriteBreak();
                                writer.AddAttribute(HtmlTextWriterAttribute.Id, baseName + "_FillInButtonId");
                                writer.AddAttribute(HtmlTextWriterAttribute.Name, auxBaseName + "_FillInButton");
                                writer.AddAttribute(HtmlTextWriterAttribute.Value, "FillInButton");
                                writer.AddAttribute(HtmlTextWriterAttribute.Type, "radio");
                                // The fill-in radio and its text are filled only for non-empty
                                // free text.
                                if (isString && val != null && val.Length > 0)
                                    writer.AddAttribute(HtmlTextWriterAttribute.Checked, "checked");
                                writer.RenderBeginTag(HtmlTextWriterTag.Input);
                                writer.RenderEndTag();
                                writer.Write(rm.GetString("SharePoint.Impl.SharePointFieldElementChoiceImpl.SpecifyValue"));
                                writer.WriteBreak();
                                writer.Write("&nbsp;&nbsp;");
                                // The dropdown's fill-in box uses the svformaux_ prefix, unlike
                                // the radio layout's box, which uses svform_.
                                writer.AddAttribute(HtmlTextWriterAttribute.Name, auxBaseName + "_FillInValue");
                                writer.AddAttribute(HtmlTextWriterAttribute.Type, "text");
                                writer.AddAttribute(HtmlTextWriterAttribute.Maxlength, "255");
                                writer.AddAttribute("onkeypress", "javascript:document.getElementById('" + baseName + "_FillInButtonId').checked = true");
                                if (isString && val != null && val.Length > 0)
                                    writer.AddAttribute(HtmlTextWriterAttribute.Value, val);

                                writer.RenderBeginTag(HtmlTextWriterTag.Input);
                                writer.RenderEndTag();
                            }

                            // The auxiliary text is HTML-encoded, while the preceding line break
                            // is written raw.
                            if (auxiliary != null && auxiliary.Length > 0)
                            {
                                writer.Write("<br/>");
                                writer.WriteEncodedText(auxiliary);
                            }
                        }
                        else
                        {
                            //Radio buttons

                            writer.AddAttribute(HtmlTextWriterAttribute.Cellpadding, "0");
                            writer.AddAttribute(HtmlTextWriterAttribute.Cellspacing, "1");
                            writer.RenderBeginTag(HtmlTextWriterTag.Table);
                            // With null Choices the radio branch writes an empty table and no
                            // fill-in option.
                            StringCollection sc = ((SPFieldMultiChoice)fConvert).Choices;
                            if (sc != null)
                            {
                                // Starts true and is cleared by any choice matching the current
                                // value. It then decides whether the fill-in option below is
                                // checked and prefilled.
                                bool isString = true;
                                for (int i = 0; i < sc.Count; i++)
                                {
                                    writer.RenderBeginTag(HtmlTextWriterTag.Tr);
                                    writer.RenderBeginTag(HtmlTextWriterTag.Td);

                                    writer.AddAttribute(HtmlTextWriterAttribute.Class, "ms-RadioText");
                                    writer.AddAttribute(HtmlTextWriterAttribute.Title, sc[i]);
                                    writer.RenderBeginTag(HtmlTextWriterTag.Span);
                                    writer.AddAttribute(HtmlTextWriterAttribute.Onclick, "SVFireFormEvents('" + HttpUtility.JavaScriptStringEncode(Field.Title) + "')");
                                    writer.AddAttribute(HtmlTextWriterAttribute.Id, baseName + "_SVRadioButton_" + i.ToString());
                                    writer.AddAttribute(HtmlTextWriterAttribute.Type, "radio");
                                    writer.AddAttribute(HtmlTextWriterAttribute.Name, baseName + "_RadioButtons");
                                    // The posted value is the choice's index, not its text.
                                    // Marshall maps "SVIndex_i" back through Choices, so the two
                                    // must agree on choice order.
                                    writer.AddAttribute(HtmlTextWriterAttribute.Value, "SVIndex_" + i.ToString());
                                    // SVFieldValue carries the choice text on the input.
                                    writer.AddAttribute("SVFieldValue", sc[i]);
                                    if (val == sc[i])
                                    {
                                        writer.AddAttribute(HtmlTextWriterAttribute.Checked, "checked");
                                        isString = false;
                                    }
                                    writer.RenderBeginTag(HtmlTextWriterTag.Input);
                                    writer.RenderEndTag();
                                    writer.WriteEncodedText(sc[i]);

                                    // The auxiliary text is written inside every choice's cell,
                                    // and again after the table.
                                    if (auxiliary != null && auxiliary.Length > 0)
                                    {
                                        writer.Write("<br/>");
                                        writer.WriteEncodedText(auxiliary);
                                    }

                                    writer.RenderEndTag();
                                    writer.RenderEndTag();
                                    writer.RenderEndTag();
                                }

                                // The fill-in radio joins the _RadioButtons group with the value
                                // "FillInButton". Validate and Marshall test for that exact value.
                                if (((SPFieldMultiChoice)fConvert).FillInChoice)
                                {
                                    writer.RenderBeginTag(HtmlTextWriterTag.Tr);
                                    writer.RenderBeginTag(HtmlTextWriterTag.Td);

                                    writer.AddAttribute(HtmlTextWriterAttribute.Class, "ms-RadioText");
                                    writer.RenderBeginTag(HtmlTextWriterTag.Span);
                                    writer.AddAttribute(HtmlTextWriterAttribute.Id, baseName + "_FillInButtonId");
                                    writer.AddAttribute(HtmlTextWriterAttribute.Name, baseName + "_RadioButtons");
                                    writer.AddAttribute(HtmlTextWriterAttribute.Value, "FillInButton");
                                    writer.AddAttribute(HtmlTextWriterAttribute.Type, "radio");
                                    writer.AddAttribute(HtmlTextWriterAttribute.Class, "ms-RadioText");
                                    if (isString && val != null && val.Length > 0)
                                        writer.AddAttribute(HtmlTextWriterAttribute.Checked, "checked");
                                    writer.RenderBeginTag(HtmlTextWriterTag.Input);
                                    writer.RenderEndTag();
                                    writer.Write(rm.GetString("SharePoint.Impl.SharePointFieldElementChoiceImpl.SpecifyValue"));
                                    writer.WriteBreak();
                                    writer.Write("&nbsp;&nbsp;");
                                    // This text box uses the svform_ prefix, matching the key
                                    // Validate and Marshall read for the radio layout.
                                    writer.AddAttribute(HtmlTextWriterAttribute.Name, baseName + "_FillInValue");
                                    writer.AddAttribute(HtmlTextWriterAttribute.Type, "text");
                                    writer.AddAttribute(HtmlTextWriterAttribute.Maxlength, "255");
                                    writer.AddAttribute("onkeypress", "javascript:document.getElementById('" + baseName + "_FillInButtonId').checked = true");
                                    if (isString && val != null && val.Length > 0)
                                        writer.AddAttribute(HtmlTextWriterAttribute.Value, val);

                                    writer.RenderBeginTag(HtmlTextWriterTag.Input);
                                    writer.RenderEndTag();

                                    writer.RenderEndTag();
                                    writer.RenderEndTag();
                                    writer.RenderEndTag();
                                }
                            }
                            // Closes the table opened before the Choices check, so it is emitted
                            // even when Choices is null.
                            writer.RenderEndTag();

                            if (auxiliary != null && auxiliary.Length > 0)
                            {
                                writer.WriteEncodedText(auxiliary);
                            }
                        }
                    }
                    writer.RenderEndTag(); //</SPAN>
                }
                writer.RenderEndTag(); //</TD>
            }
            writer.RenderEndTag(); //</TR>

            writer.AddAttribute("language", "javascript");
            writer.RenderBeginTag(HtmlTextWriterTag.Script);
            {
                // Writes an assignment into SVFormFieldMap, which must already exist as a page
                // script object or the statement fails when the browser runs it. Both title and
                // base name are JavaScript-encoded.
                writer.Write("SVFormFieldMap['" + HttpUtility.JavaScriptStringEncode(Field.Title) + "'] = '" + HttpUtility.JavaScriptStringEncode(baseName) + "';");
            }
            writer.RenderEndTag();
            sw.Close();
            String theMarkup = sw.ToString();

            if (logger.IsDebugEnabled)
                logger.Debug("Return markup: {0}", theMarkup);

            trace_logger.Exiting();

            return theMarkup;
        }

        public string GetMarkup()
        {
            // An empty collection means no key matches, so the field's DefaultValue is shown.
            IKeyValuePairCollection theKeyValuePairs = new KeyValuePairCollectionHashtableImpl(new Hashtable());
            return GetMarkup(theKeyValuePairs);
        }

        /// <summary>
        /// <para>Each field implementation contributes zero or more key-value pairs to a list.</para>
        /// </summary>
        /// <param name="theKeyValuePairs"></param>
        /// <param name="theKeyValuePairList"></param>
        public override void Marshall(IKeyValuePairCollection theKeyValuePairs, IList theKeyValuePairList)
        {
            trace_logger.Entering();

            SPFieldChoice field = (SPFieldChoice)this.Field;

            string key = null;

            // The dropdown branch reads the select and the svformaux_ fill-in keys, which match
            // only what the Dropdown edit format renders.
            if (field.EditFormat == SPChoiceFormatType.Dropdown)
            {
                logger.Info("Type is a dropdown.");

                key = "svform_" + this.InternalName;

                if (logger.IsDebugEnabled)
                    logger.Debug("Key Base: {0}", key);

                string keyAux = "svformaux_" + this.InternalName;

                string val = theKeyValuePairs.GetValue(key);

                string fillInButton = theKeyValuePairs.GetValue(keyAux + "_FillInButton");
                // When the aux fill-in radio was chosen, the text box replaces the select value
                // even if the box is empty.
                if (fillInButton == "FillInButton")
                {
                    logger.Info("Type is a fill in choice.");
                    val = theKeyValuePairs.GetValue(keyAux + "_FillInValue");
                }

                if (logger.IsDebugEnabled)
                {
                    logger.Debug("Key: {0}", key);
                    logger.Debug("Value: {0}", val);
                }

                // Only add the key-value pair if the value is not null

                if (val != null)
                {
                    SVKeyValuePair kvp = new SVKeyValuePair(this.InternalName, val);
                    theKeyValuePairList.Add(kvp);
                }
            }
            else
            {
                logger.Info("Type is radio buttons.");

                key = "svform_" + this.InternalName + "_RadioButtons";

                if (logger.IsDebugEnabled)
                    logger.Debug("Key Base: {0}", key);

                // If Choices is null, nothing is read or added in the radio branch.
                StringCollection sc = ((SPFieldMultiChoice)field).Choices;

                string val = null;
                if (sc != null)
                {
                    string fillInButton = theKeyValuePairs.GetValue(key);
                    if (fillInButton == "FillInButton")
                    {
                        logger.Info("Type is a fill in choice.");
                        val = theKeyValuePairs.GetValue("svform_" + this.InternalName + "_FillInValue");
                    }
                    else
                    {
                        logger.Info("Type is a radio button selection.");

                        string radiobuttonval = theKeyValuePairs.GetValue(key);

                        // Example: "SVIndex_2" gives Substring(8) = "2", so the third choice is
                        // emitted. A non-numeric suffix makes Convert.ToInt32 throw
                        // FormatException. An index outside Choices makes the indexer throw
                        // ArgumentOutOfRangeException. Values without the prefix leave val null
                        // and add nothing.
                        if (radiobuttonval != null && radiobuttonval.StartsWith("SVIndex_"))
                        {
                            int count = Convert.ToInt32(radiobuttonval.Substring(8));
                            val = sc[count];
                        }
                    }

                    // Only add the key-value pair if the value is not null

                    if (val != null)
                    {
                        // The pair is keyed by the bare InternalName, the key GetMarkup reads to
                        // show the value again.
                        SVKeyValuePair kvp = new SVKeyValuePair(this.InternalName, val);
                        theKeyValuePairList.Add(kvp);
                    }

                    if (logger.IsDebugEnabled)
                    {
                        logger.Debug("Key: {0}", key);
                        logger.Debug("Value: {0}", val);
                    }
                }
            }

            trace_logger.Exiting();
        }
    }
}
