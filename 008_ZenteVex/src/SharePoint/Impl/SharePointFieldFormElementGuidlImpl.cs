/*
 * Renders a text field as one two-column table row in SharePoint form styling. GetMarkup takes the
 * current value from the collection under the bare internal name, falling back to the field's
 * default value. It writes a label cell with the field title, plus an asterisk span if the field
 * is required. It then writes an input cell whose name and id are "svform_" plus the internal
 * name, so the base class's Marshall can read the posted value back. After the row, a script
 * assigns the title-to-id pair into SVFormFieldMap, and the input's onchange calls
 * SVFireFormEvents with the title. Validate always returns null, so it never reports an error.
 */
using System;
using System.Reflection;
using System.Resources;
using System.Collections;
using System.IO;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;
using Microsoft.SharePoint;
using ZenteVex.Core;

namespace ZenteVex.SharePoint.Impl {
  public class SharePointFieldFormElementGuidlImpl : SharePointFieldFormElementCommon, ISharePointFieldFormElement {
    private static ResourceManager rm = new ResourceManager("ZenteVex.ZenteVex", Assembly.GetExecutingAssembly());
    /// <summary>
    /// Extra markup written after a line break below the input. It is written as is, without
    /// encoding, so it can carry HTML.
    /// </summary>
    private String auxiliary = null;

    public SharePointFieldFormElementGuidlImpl(SPField theField) : base(theField) {
    }

    public SharePointFieldFormElementGuidlImpl(SPField theField, String theAuxiliary) : base(theField) {
      this.auxiliary = theAuxiliary;
    }

    public string Validate(IKeyValuePairCollection h) {
      String anError = null;
      return anError;
    }

    public string GetMarkup(IKeyValuePairCollection h) {
      // Throws InvalidCastException unless the field is an SPFieldText. The cast is needed to read
      // MaxLength for the input.
      SPFieldText aFieldText = (SPFieldText) this.Field;
      String theValue;

      // The lookup uses the internal name without the "svform_" prefix, unlike the key Marshall
      // reads from.
      if (h.GetValue(this.Field.InternalName) != null) {
	theValue = h.GetValue(this.Field.InternalName);
      } else {
	theValue = this.Field.DefaultValue;
      }
      
      // Create a string builder that is a TextWriter.
      StringWriter sw = new StringWriter();       
      HtmlTextWriter writer = new HtmlTextWriter(sw);       

      // Begin rendering a row.
      writer.RenderBeginTag(HtmlTextWriterTag.Tr); 

      // Column #1.
      writer.AddAttribute(HtmlTextWriterAttribute.Nowrap, "true");
      // Each run of AddAttribute calls applies only to the next RenderBeginTag, so the attributes
      // must be added before the tag they belong to.
      writer.AddAttribute(HtmlTextWriterAttribute.Valign, "top");
      writer.AddAttribute(HtmlTextWriterAttribute.Width, "190px");
      writer.AddAttribute(HtmlTextWriterAttribute.Class, "ms-formlabel");
      writer.RenderBeginTag(HtmlTextWriterTag.Td);

      writer.AddAttribute(HtmlTextWriterAttribute.Class, "ms-standardheader"); 
      writer.RenderBeginTag(HtmlTextWriterTag.H3); 
      writer.RenderBeginTag(HtmlTextWriterTag.Nobr); 
      writer.WriteEncodedText(this.Name);
      
      if (this.Field.Required) {
	writer.AddAttribute(HtmlTextWriterAttribute.Class, "ms-formvalidation");
	writer.RenderBeginTag(HtmlTextWriterTag.Span);
	writer.Write(" *");
	writer.RenderEndTag();
      }
      
      // These three calls close the nobr, h3 and label td in that order, leaving the tr open for
      // the second column.
      writer.RenderEndTag();
      writer.RenderEndTag();
      writer.RenderEndTag();

      // Column #2.

      String idAndName = "svform_" + this.InternalName;
      
      writer.AddAttribute(HtmlTextWriterAttribute.Valign, "top");
      writer.AddAttribute(HtmlTextWriterAttribute.Width, "400px");
      writer.AddAttribute(HtmlTextWriterAttribute.Class, "ms-formbody");
      writer.RenderBeginTag(HtmlTextWriterTag.Td);
      
      writer.RenderBeginTag(HtmlTextWriterTag.Span);

      writer.AddAttribute(HtmlTextWriterAttribute.Name, idAndName);
      writer.AddAttribute(HtmlTextWriterAttribute.Type, "text");
      writer.AddAttribute(HtmlTextWriterAttribute.Value, theValue);
      writer.AddAttribute(HtmlTextWriterAttribute.Maxlength, aFieldText.MaxLength.ToString());
      writer.AddAttribute(HtmlTextWriterAttribute.Id, idAndName);
      writer.AddAttribute(HtmlTextWriterAttribute.Title, this.Name);
      writer.AddAttribute(HtmlTextWriterAttribute.Class, "ms-input");
      writer.AddAttribute(HtmlTextWriterAttribute.Size, "35");
      // JavaScriptStringEncode escapes quotes and backslashes, so a title such as O'Brien cannot
      // end the quoted JavaScript argument early.
      writer.AddAttribute(HtmlTextWriterAttribute.Onchange, "SVFireFormEvents('" + HttpUtility.JavaScriptStringEncode(this.Field.Title) + "')");
      writer.RenderBeginTag(HtmlTextWriterTag.Input);
      writer.RenderEndTag();

      if (this.auxiliary != null && this.auxiliary.Length > 0) {
	writer.Write("<br/>" + this.auxiliary);
      }

      // These close the span and the input td. The next call closes the tr, so the script element
      // follows the row rather than sitting inside it.
      writer.RenderEndTag();
      writer.RenderEndTag();
      
      writer.RenderEndTag();
      
      writer.AddAttribute("language", "javascript");
      writer.RenderBeginTag(HtmlTextWriterTag.Script); 
      writer.Write("SVFormFieldMap['" + HttpUtility.JavaScriptStringEncode(this.Field.Title) + "'] = '" + HttpUtility.JavaScriptStringEncode(idAndName) + "';");         
      writer.RenderEndTag();

      sw.Close();
      
      return sw.ToString();
    }

    public String GetMarkup() {
      // With an empty collection the value is always the field's default value.
      return this.GetMarkup(new KeyValuePairCollectionHashtableImpl(new Hashtable()));
    }
  }
}
