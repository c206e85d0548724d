/*
 * Renders and validates a single-line text field on a workflow form. GetMarkup writes a table row
 * with a label cell and a text input named "svform_" plus the internal name, then a script that
 * records the title-to-element mapping in SVFormFieldMap. Validate checks that a required field
 * came back non-empty under that prefixed name. Both methods cast Field to SPFieldText, and
 * optional auxiliary HTML appears below the input.
 */
using System;
using System.Collections;
using System.IO;
using System.Workflow.ComponentModel.Serialization;
using System.Workflow.ComponentModel;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Utilities;
using Microsoft.SharePoint.Administration;
using System.Resources;
using System.Web;
using System.Web.Security;
using System.Web.UI;
using ZenteVex.Core;

namespace ZenteVex.SharePoint.Impl
{
    /// <summary>
    ///  This class generates HTML for the form controls that represent SharePoint Single Line fields.
    /// </summary>
    public class SharePointFieldFormElementTextImpl : SharePointFieldFormElementCommon, ISharePointFieldFormElement
    {
        // Resource Manager
        private static ResourceManager rm = new ResourceManager("ZenteVex.ZenteVex", System.Reflection.Assembly.GetExecutingAssembly());

        /// <summary>
        /// Extra HTML written below the input without encoding; null or empty adds nothing.
        /// </summary>
        private string auxiliary;

        //------------------------------------------------------------
        // Constructors & destructors
        //------------------------------------------------------------
        public SharePointFieldFormElementTextImpl(SPField theField) : base(theField)
        {

        }

        /// <summary>
        /// Same as the single-argument constructor, plus text to show beneath the input.
        /// </summary>
        public SharePointFieldFormElementTextImpl(SPField theField, string theAuxiliary) 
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
            // Null means valid; otherwise the localized Required message names the field title.
            string result = null;
            SPFieldText srcField = (SPFieldText)Field;
            // Submitted values are read under the rendered element name; internal name "Title"
            // gives the key "svform_Title".
            string eltName = "svform_" + srcField.InternalName;

            // Only presence is checked: a non-required field always passes, and for a required
            // one, a missing value and "" fail alike.
            if (Field.Required)
            {
                if (h.GetValue(eltName) == null || h.GetValue(eltName).Length == 0)
                {
                    result = string.Format(rm.GetString("SharePoint.Impl.SharePointField.Required"), srcField.Title);
                }
            }
            return result;
        }
    
        // <summary>
        //  GetMarkup
        // </summary>
        public string GetMarkup(IKeyValuePairCollection h)
        {
            SPFieldText srcField = (SPFieldText)Field;
            string value;

            // The initial value is read under the plain internal name; when absent, the field's
            // default is shown, which the parameterless overload relies on.
            if (h.GetValue(Field.InternalName) != null)
            {
                value = h.GetValue(Field.InternalName).ToString();
            }
            else
            {
                value = srcField.DefaultValue;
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

            string eltName = "svform_" + InternalName;
            htm.AddAttribute(HtmlTextWriterAttribute.Valign, "top");
            htm.AddAttribute(HtmlTextWriterAttribute.Width, "400px");
            htm.AddAttribute(HtmlTextWriterAttribute.Class, "ms-formbody");
            htm.RenderBeginTag(HtmlTextWriterTag.Td);                                                                           // Begin <TD valign="top" width="400px" class="ms-formbody">

            htm.RenderBeginTag(HtmlTextWriterTag.Span);																			//   Begin <SPAN>
            // Queued for the INPUT opened below, because the SPAN above was begun before any of
            // them were added. The maximum length comes from the field's MaxLength, so a field
            // limited to 255 characters renders maxlength="255".
            htm.AddAttribute(HtmlTextWriterAttribute.Name, eltName);
            htm.AddAttribute(HtmlTextWriterAttribute.Type, "text");
            htm.AddAttribute(HtmlTextWriterAttribute.Value, value);
            htm.AddAttribute(HtmlTextWriterAttribute.Maxlength, srcField.MaxLength.ToString());
            htm.AddAttribute(HtmlTextWriterAttribute.Id, eltName);
            htm.AddAttribute(HtmlTextWriterAttribute.Title, Name);
            htm.AddAttribute(HtmlTextWriterAttribute.Class, "ms-input");
            htm.AddAttribute(HtmlTextWriterAttribute.Size, "35");    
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
            // Emits, for example, SVFormFieldMap['Title'] = 'svform_Title'; both strings are
            // JavaScript-escaped so quotes in the title cannot break the script.
            htm.RenderBeginTag(HtmlTextWriterTag.Script);
            htm.Write("SVFormFieldMap['" + HttpUtility.JavaScriptStringEncode(Field.Title) + "'] = '" + HttpUtility.JavaScriptStringEncode(eltName) + "';");
            htm.RenderEndTag();

            // Closing the StringWriter keeps its buffer, so ToString still returns the markup.
            sw.Close();

            return (sw.ToString());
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
