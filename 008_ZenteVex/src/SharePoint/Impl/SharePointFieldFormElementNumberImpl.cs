/*
 * Renders and validates a number field on a workflow form. GetMarkup writes a table row with a
 * label cell and a text input named "svform_" plus the internal name, followed by a script that
 * records the title-to-element mapping in SVFormFieldMap. Validate reads the value under the
 * field's plain internal name and parses it as a double. It then checks the number against the
 * field's inclusive minimum and maximum and returns null when valid, or else a localized message.
 * Both methods cast Field to SPFieldNumber, and optional auxiliary HTML goes below the input.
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
    ///  This class generates HTML for the form controls that represent SharePoint Number fields.
    /// </summary>
    public class SharePointFieldFormElementNumberImpl : SharePointFieldFormElementCommon, ISharePointFieldFormElement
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
        /// Extra HTML written below the input without encoding; null or empty adds nothing.
        /// </summary>
        private string auxiliary;

        //------------------------------------------------------------
        // Constructors & destructors
        //------------------------------------------------------------
        public SharePointFieldFormElementNumberImpl(SPField theField) : base(theField)
        {
        }

        /// <summary>
        /// Same as the single-argument constructor, plus text to show beneath the input.
        /// </summary>
        public SharePointFieldFormElementNumberImpl(SPField theField, string theAuxiliary)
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

            // Null means valid; each failure sets a localized message, and only one message is
            // returned.
            string validate = null;
            SPFieldNumber srcField = (SPFieldNumber)Field;
            // The key is the plain internal name, not the "svform_" element name that GetMarkup
            // renders.
            string value = h.GetValue(srcField.InternalName);

            // A missing or empty value skips parsing and falls through to the required check.
            if (value != null && value.Length > 0)
            {
                try
                {
                    double theNumber = Convert.ToDouble(value);

                    // Both bounds are inclusive: with minimum 0 and maximum 10, "10" passes and
                    // "12" gives the OutOfRange message with "12" and the title.
                    if (! (theNumber >= srcField.MinimumValue && theNumber <= srcField.MaximumValue))
                    {
                        validate = string.Format(rm.GetString("SharePoint.Impl.SharePointField.OutOfRange"), theNumber.ToString(), srcField.Title);
                    }
                }
                catch (System.Exception)
                {
                    // The message quotes the raw input, for example "abc", rather than a parsed
                    // number.
                    validate = string.Format(rm.GetString("SharePoint.Impl.SharePointField.InvalidNumber"), value);
                }
            }
            else if (srcField.Required)
            {
                // Reached only for a missing or empty value; when the field is not required, such
                // input returns null.
                validate = string.Format(rm.GetString("SharePoint.Impl.SharePointField.Required"), srcField.Title);
            }
            if (logger.IsDebugEnabled)
            {
                logger.Debug("Return: {0}", validate);
            }
            trace_logger.Exiting();
            return validate;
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

            string value;

            // The initial value is read under the plain internal name; when it is absent, the
            // field's default is used, which the parameterless overload relies on.
            if (h.GetValue(Field.InternalName) != null)
            {
                value = h.GetValue(Field.InternalName).ToString();
            }
            else
            {
                value = Field.DefaultValue;
            }

            StringWriter sw = new StringWriter();
            HtmlTextWriter htm = new HtmlTextWriter(sw);

            htm.RenderBeginTag(HtmlTextWriterTag.Tr);                                                                           // Begin <TR>
            // HtmlTextWriter queues attributes for the next RenderBeginTag, so these four go on
            // the label TD, not on the TR already open.
            htm.AddAttribute(HtmlTextWriterAttribute.Nowrap, "true");
            htm.AddAttribute(HtmlTextWriterAttribute.Valign, "top");
            htm.AddAttribute(HtmlTextWriterAttribute.Width, "190px");
            htm.AddAttribute(HtmlTextWriterAttribute.Class, "ms-formlabel");

            htm.RenderBeginTag(HtmlTextWriterTag.Td);                                                                           // Begin <TD valign="top" width="190px" class="ms-formlabel">
            htm.AddAttribute(HtmlTextWriterAttribute.Class, "ms-standardheader");
            htm.RenderBeginTag(HtmlTextWriterTag.H3);                                                                           //  Begin <H3 class="ms-standardheader">
            htm.RenderBeginTag(HtmlTextWriterTag.Nobr);                                                                         //   Begin <Nobr>

            htm.Write(HttpUtility.HtmlEncode(Name));
            // A required field gets an asterisk span with class ms-formvalidation after the
            // encoded display name.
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

            // For internal name "Amount" this is "svform_Amount", used as the input's name and id
            // and in the field map script.
            string eltName = "svform_" + InternalName;
            htm.AddAttribute(HtmlTextWriterAttribute.Valign, "top");
            htm.AddAttribute(HtmlTextWriterAttribute.Width, "400px");
            htm.AddAttribute(HtmlTextWriterAttribute.Class, "ms-formbody");
            htm.RenderBeginTag(HtmlTextWriterTag.Td);                                                                           // Begin <TD valign="top" width="400px" class="ms-formbody">

            htm.RenderBeginTag(HtmlTextWriterTag.Span);																			//   Begin <SPAN>
            // Queued for the INPUT opened below, because the SPAN above was begun before any of
            // them were added. The input gets a fixed maximum length of 123, a size of 11, and an
            // ime-mode style that starts it with the input method editor inactive.
            htm.AddAttribute(HtmlTextWriterAttribute.Name, eltName);
            htm.AddAttribute(HtmlTextWriterAttribute.Type, "text");
            htm.AddAttribute(HtmlTextWriterAttribute.Value, value);
            htm.AddAttribute(HtmlTextWriterAttribute.Maxlength, "123");
            htm.AddAttribute(HtmlTextWriterAttribute.Id, eltName);
            htm.AddAttribute(HtmlTextWriterAttribute.Title, Name);
            htm.AddAttribute(HtmlTextWriterAttribute.Class, "ms-input");
            htm.AddAttribute(HtmlTextWriterAttribute.Style, "ime-mode:inactive;");
            htm.AddAttribute(HtmlTextWriterAttribute.Size, "11");    
            htm.AddAttribute(HtmlTextWriterAttribute.Onchange, "SVFireFormEvents('" + HttpUtility.JavaScriptStringEncode(Field.Title) + "')");

            // An input has no content, so its end tag follows right away.
            htm.RenderBeginTag(HtmlTextWriterTag.Input);
            htm.RenderEndTag();                                                                                                 //   End <INPUT>
		
            // Add some auxiliary information if necessary
            if (auxiliary != null && auxiliary.Length > 0)
            {            
                // Appended unencoded after a line break inside the same SPAN as the input.
                htm.Write("<br/>" + auxiliary);
            }

            htm.RenderEndTag();                                                                                                 // End <SPAN>
            htm.RenderEndTag();                                                                                                 // End <TD>

            htm.RenderEndTag();                                                                                                 // End <TR>  

            // Map the displayname in the workflow form to the internal name in sharepoint, so that
            // execute / validate functions can know where to get the value
            htm.AddAttribute("language", "javascript");
            // Emits, for example, SVFormFieldMap['Amount'] = 'svform_Amount'; both strings are
            // JavaScript-escaped so quotes in the title cannot break the script.
            htm.RenderBeginTag(HtmlTextWriterTag.Script);
            htm.Write("SVFormFieldMap['" + HttpUtility.JavaScriptStringEncode(Field.Title) + "'] = '" + HttpUtility.JavaScriptStringEncode(eltName) + "';");
            htm.RenderEndTag();

            // Closing the StringWriter keeps its buffer, so ToString still returns the markup.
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
            // Renders with an empty collection, so the input shows the field's default value.
            return (GetMarkup(new KeyValuePairCollectionHashtableImpl(new Hashtable())));
        }
    }
}
