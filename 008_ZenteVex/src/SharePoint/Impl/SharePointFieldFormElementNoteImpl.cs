/*
 * Renders and validates a multi-line text field on a workflow form. GetMarkup writes one table row
 * with a label cell and a textarea cell, then a script that records the field's title in the
 * client-side SVFormFieldMap under the element name "svform_" plus the internal name. Validate
 * checks the submitted value under that same prefixed key. An optional auxiliary string given at
 * construction appears below the textarea. Both methods cast Field to SPFieldMultiLineText, so the
 * wrapped field must be of that type.
 */
using System;
using System.Collections;
using System.IO;
using System.Workflow.ComponentModel.Serialization;
using System.Workflow.ComponentModel;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Utilities;
using Microsoft.SharePoint.Administration;
using System.Reflection;
using System.Resources;
using System.Web;
using System.Web.Security;
using System.Web.UI;
using ZenteVex.Core;
using ZenteVex.SVCore;

namespace ZenteVex.SharePoint.Impl
{
    /// <summary>
    ///  This class generates HTML for the form controls that represent SharePoint Multiple Lines of Text fields.
    /// </summary>
    public class SharePointFieldFormElementNoteImpl : SharePointFieldFormElementCommon, ISharePointFieldFormElement
    {
        //------------------------------------------------------------
        // Logging definitions
        //------------------------------------------------------------
        private static SVLogger logger = SVLogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType.ToString());
        /// <summary>
        /// Separate "Trace." and "Timer." logger names let entry and exit tracing be switched on
        /// apart from the debug output of logger.
        /// </summary>
        private static SVLogger trace_logger = SVLogManager.GetLogger("Trace." + MethodBase.GetCurrentMethod().DeclaringType.ToString());
        private static SVLogger timer_logger = SVLogManager.GetLogger("Timer." + MethodBase.GetCurrentMethod().DeclaringType.ToString());

        // Resource Manager
        private static ResourceManager rm = new ResourceManager("ZenteVex.ZenteVex", System.Reflection.Assembly.GetExecutingAssembly());

        /// <summary>
        /// Extra HTML written below the textarea without encoding, so it may carry markup; null or
        /// empty adds nothing.
        /// </summary>
        private string auxiliary;

        //------------------------------------------------------------
        // Constructors & destructors
        //------------------------------------------------------------
        public SharePointFieldFormElementNoteImpl(SPField theField) : base(theField)
        {
        }

        /// <summary>
        /// Same as the single-argument constructor, plus text to show beneath the input.
        /// </summary>
        public SharePointFieldFormElementNoteImpl(SPField theField, string theAuxiliary)
            : base(theField)
        {
            auxiliary = theAuxiliary;
        }

        //------------------------------------------------------------
        // Methods
        //------------------------------------------------------------
    
        // <summary>
        //  Validate
        // </summary>
        public string Validate(IKeyValuePairCollection h)
        {
            trace_logger.Entering();

            // Null means valid; otherwise the result is the localized Required message with the
            // field title filled in.
            string result = null;
            SPFieldMultiLineText srcField = (SPFieldMultiLineText)Field;
            // Submitted values are read under the rendered element name; internal name "Notes"
            // gives the key "svform_Notes".
            string eltName = "svform_" + srcField.InternalName;

            // Only the presence of a value is checked. A non-required field always passes, and for
            // a required one, a missing value and "" fail alike.
            if (Field.Required)
            {
                if (h.GetValue(eltName) == null || h.GetValue(eltName).Length == 0)
                {
                    result = string.Format(rm.GetString("SharePoint.Impl.SharePointField.Required"), srcField.Title);
                }
            }

            trace_logger.Exiting();

            return result;
        }
    
        // <summary>
        //  GetMarkup
        // </summary>
        public string GetMarkup(IKeyValuePairCollection h)
        {
            trace_logger.Entering();
            if (logger.IsDebugEnabled)
            {
                logger.Debug("Field Name: {0}", this.Name);
                logger.Debug("Key Value Pair Collection: {0}", LogUtility.GetString(h));
            }

            SPFieldMultiLineText srcField = (SPFieldMultiLineText)Field;
            string value;

            // The initial value is read under the plain internal name. When it is absent, the
            // field's default, possibly null, is shown; the parameterless overload relies on this.
            if (h.GetValue(Field.InternalName) != null)
            {
                value = h.GetValue(Field.InternalName).ToString();
            }
            else
            {
                value = srcField.DefaultValue;
            }

            string eltName = "svform_" + InternalName;
            StringWriter sw = new StringWriter();

            HtmlTextWriter htm = new HtmlTextWriter(sw);

            htm.RenderBeginTag(HtmlTextWriterTag.Tr);                                                                           // Begin <TR>
            // HtmlTextWriter queues attributes for the next RenderBeginTag, so these four end up
            // on the label TD, not on the TR already open. Moving them after that call would
            // attach them to a different tag.
            htm.AddAttribute(HtmlTextWriterAttribute.Nowrap, "true");
            htm.AddAttribute(HtmlTextWriterAttribute.Valign, "top");
            htm.AddAttribute(HtmlTextWriterAttribute.Width, "190px");
            htm.AddAttribute(HtmlTextWriterAttribute.Class, "ms-formlabel");

            htm.RenderBeginTag(HtmlTextWriterTag.Td);                                                                           // Begin <TD valign="top" width="190px" class="ms-formlabel">
            htm.AddAttribute(HtmlTextWriterAttribute.Class, "ms-standardheader");
            htm.RenderBeginTag(HtmlTextWriterTag.H3);                                                                           //  Begin <H3 class="ms-standardheader">
            htm.RenderBeginTag(HtmlTextWriterTag.Nobr);                                                                         //   Begin <Nobr>

            // The label is the HTML-encoded display name. A required field also gets an asterisk
            // in a span with class ms-formvalidation.
            htm.Write(HttpUtility.HtmlEncode(Name));
            if (Field.Required)
            {
                htm.AddAttribute(HtmlTextWriterAttribute.Class, "ms-formvalidation");
                htm.RenderBeginTag(HtmlTextWriterTag.Span);                                                                     //   Begin <SPAN class="ms-formvalidation">
                htm.Write(" *");
                htm.RenderEndTag();                                                                                             //   End <SPAN>
            }

            htm.RenderEndTag();                                                                                                 //   End <Nobr>
            htm.RenderEndTag();                                                                                                 //  End <H3>
            htm.RenderEndTag();                                                                                                 // End <TD>

            htm.AddAttribute(HtmlTextWriterAttribute.Valign, "top");
            htm.AddAttribute(HtmlTextWriterAttribute.Width, "400px");
            htm.AddAttribute(HtmlTextWriterAttribute.Class, "ms-formbody");
            htm.RenderBeginTag(HtmlTextWriterTag.Td);                                                                           // Begin <TD valign="top" width="400px" class="ms-formbody">

            htm.RenderBeginTag(HtmlTextWriterTag.Span);																			//   Begin <SPAN>
            // These queued attributes go to the TEXTAREA opened below, because the SPAN above was
            // begun before any of them were added. Rows comes from the field's NumberOfLines, and
            // onchange calls SVFireFormEvents with the JavaScript-escaped title.
            htm.AddAttribute(HtmlTextWriterAttribute.Name, eltName);
            htm.AddAttribute(HtmlTextWriterAttribute.Rows, srcField.NumberOfLines.ToString());
            htm.AddAttribute(HtmlTextWriterAttribute.Cols, "20");
            htm.AddAttribute(HtmlTextWriterAttribute.Id, eltName);
            htm.AddAttribute(HtmlTextWriterAttribute.Class, "ms-long");
            htm.AddAttribute(HtmlTextWriterAttribute.Title, Name);
            htm.AddAttribute(HtmlTextWriterAttribute.Onchange, "SVFireFormEvents('" + HttpUtility.JavaScriptStringEncode(Field.Title) + "')");
            htm.RenderBeginTag(HtmlTextWriterTag.Textarea);
            // The value is HTML-encoded as the textarea body, so any markup in it shows as text.
            htm.Write(HttpUtility.HtmlEncode(value));
            htm.RenderEndTag();                                                                                                 //   End <TEXTAREA>

            // Add some auxiliary information if necessary
            if (auxiliary != null && auxiliary.Length > 0)
            {            
                htm.Write("<br/>" + auxiliary);
            }
            
            htm.RenderEndTag();                                                                                                 //  End <SPAN>

            htm.RenderEndTag();                                                                                                 // End <TD>

            htm.RenderEndTag();                                                                                                 // End <TR>  

            // Map the displayname in the workflow form to the internal name in sharepoint, so that
            // execute / validate functions can know where to get the value
            htm.AddAttribute("language", "javascript");
            // Written after the row closes. For title "Notes" and internal name "Notes" it emits
            // SVFormFieldMap['Notes'] = 'svform_Notes'; both strings are JavaScript-escaped so a
            // quote in the title cannot end the literal.
            htm.RenderBeginTag(HtmlTextWriterTag.Script);
            htm.Write("SVFormFieldMap['" + HttpUtility.JavaScriptStringEncode(Field.Title) + "'] = '" + HttpUtility.JavaScriptStringEncode(eltName) + "';");
            htm.RenderEndTag();

            // Closing a StringWriter keeps its buffer, so ToString still returns the markup.
            sw.Close();

            string result = sw.ToString();
            if (logger.IsDebugEnabled)
            {
                logger.Debug("Return: {0}", result);
            }
            trace_logger.Exiting();

            return result;
        }

        // <summary>
        //  GetMarkup
        // </summary>
        public string GetMarkup()
        {
            // Renders with an empty collection, so the field's default value fills the textarea.
            return (GetMarkup(new KeyValuePairCollectionHashtableImpl(new Hashtable())));
        }
    }
}
