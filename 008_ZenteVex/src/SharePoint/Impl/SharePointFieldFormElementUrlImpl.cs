/*
 * Renders a form row for a hyperlink field as two text inputs, one for the address and one for its
 * description, each preceded by a caption. Only the parameterless GetMarkup builds this row; the
 * overload taking a key/value collection returns an empty string, and Validate always returns
 * null. Element names come from "svform_" plus the internal name. The test link passes the address
 * input's ID to TestURL. Any auxiliary markup is appended after a line break at the end of the
 * field's span.
 */
using System;
using System.IO;
using System.Web.UI;
using Microsoft.SharePoint;
using Microsoft.SharePoint.WebControls;

using ZenteVex.SVCore;
using ZenteVex.Core;

namespace ZenteVex.SharePoint.Impl {
    /// <summary>
    /// Form element for a URL field; it reads Name, InternalName and Field.Required from the base
    /// class.
    /// </summary>
    public class SharePointFieldFormElementUrlImpl :
                        SharePointFieldFormElementCommon,ISharePointFieldFormElement {
        /// <summary>
        /// Extra markup written after the inputs when non-empty.
        /// </summary>
        private string auxiliary;

        public SharePointFieldFormElementUrlImpl(SPField theField) : 
            base(theField) {
            // No Op
        }

        public SharePointFieldFormElementUrlImpl(SPField theField,
                                                 string theAuxiliary) :
            base(theField) {
            auxiliary = theAuxiliary;
        }

        /// <summary>
        /// Always null, so posted values never produce an error message here.
        /// </summary>
        public string Validate(IKeyValuePairCollection h) {
            return null;
        }

        /// <summary>
        /// Returns empty markup regardless of h, so callers that pass posted values get no row and
        /// no prefilled values.
        /// </summary>
        public string GetMarkup(IKeyValuePairCollection h) {
            return "";
        }

        public string GetMarkup() {
            // Builds the markup in a StringWriter and returns it once the outer Tr is closed.
            StringWriter strWriter1 = new StringWriter();
            HtmlTextWriter htmlWriter = 
                new HtmlTextWriter(strWriter1);
            // The attributes that follow attach to the Td begun next, because HtmlTextWriter
            // applies queued attributes to the next opening tag.
            htmlWriter.RenderBeginTag(HtmlTextWriterTag.Tr);
            htmlWriter.AddAttribute(
                HtmlTextWriterAttribute.Nowrap, "true");
            htmlWriter.AddAttribute(
                HtmlTextWriterAttribute.Valign, "top");
            htmlWriter.AddAttribute(
                HtmlTextWriterAttribute.Width, "190px");
            htmlWriter.AddAttribute(
                HtmlTextWriterAttribute.Class, "ms-formlabel");
            htmlWriter.RenderBeginTag(HtmlTextWriterTag.Td);

            htmlWriter.AddAttribute(
                HtmlTextWriterAttribute.Class, "ms-standardheader");
            htmlWriter.RenderBeginTag(HtmlTextWriterTag.H3);

            htmlWriter.RenderBeginTag(HtmlTextWriterTag.Nobr);
            htmlWriter.WriteEncodedText(Name);
            // Required fields show " *" in its own span after the encoded name.
            if (Field.Required) {
                htmlWriter.AddAttribute(
                    HtmlTextWriterAttribute.Class, "ms-formvalidation");
                htmlWriter.RenderBeginTag(HtmlTextWriterTag.Span);
                htmlWriter.Write(" *");
                htmlWriter.RenderEndTag();
            }
            htmlWriter.RenderEndTag(); //end nobr
            htmlWriter.RenderEndTag(); //end H3
            htmlWriter.RenderEndTag(); //end Td

            // Prefix for every name and ID below, so the posted values arrive as prefix plus
            // "_UrlFieldUrl" and prefix plus "_UrlFieldDescription".
            string fld_prefix = "svform_" + InternalName;

            htmlWriter.AddAttribute(
                HtmlTextWriterAttribute.Valign, "top");
            htmlWriter.AddAttribute(
                HtmlTextWriterAttribute.Width, "400px");
            htmlWriter.AddAttribute(
                HtmlTextWriterAttribute.Class, "ms-formbody");
            htmlWriter.RenderBeginTag(HtmlTextWriterTag.Td);
            
            htmlWriter.AddAttribute(
                HtmlTextWriterAttribute.Dir, "none");
            htmlWriter.RenderBeginTag(HtmlTextWriterTag.Span);

            /*
             <DIV class="ms-formdescription">
               <SPAN>
                 Type the Web address:&nbsp;( <A id="Field_url1_c7c06d20-6516-47fa-9cfb-ce9230b21271_linkText" href="javascript:TestURL('Field_url1_c7c06b45-6928-44dc-8b3a-c485fc3d56c2_UrlFieldUrl')" target="_self">Click here to test</A>)&nbsp;
                 <BR>
               </SPAN>
             </DIV>
             <INPUT name="urlcontrol_url1_c7c06d20-6516-47fa-9cfb-ce9230b21271_UrlFieldUrl" type="text" value="http://" maxLength="255" id="Field_url1_c7c06d20-6516-47fa-9cfb-ce9230b21271" title="My Hyperlink" class="ms-long" dir="ltr" onblur="return urlControlChanged('urlcontrol_url1_c7c06d20-6516-47fa-9cfb-ce9230b21271_UrlFieldUrl','urlcontrol_url1_c7c06d20-6516-47fa-9cfb-ce9230b21271_UrlFieldDescription'); "><BR>
             <DIV class="ms-formdescription">
               <SPAN>
                 Type the description:&nbsp;
                 <BR>
               </SPAN>
             </DIV>
             <INPUT name="urlcontrol_url1_c7c06d20-6516-47fa-9cfb-ce9230b21271_UrlFieldDescription" type="text" maxLength="255" id="urlcontrol_url1_c7c06d20-6516-47fa-9cfb-ce9230b21271_UrlFieldDescription" title="Description" class="ms-long" onblur="return urlControlChanged('urlcontrol_url1_c7c06d20-6516-47fa-9cfb-ce9230b21271_UrlFieldUrl','urlcontrol_url1_c7c06d20-6516-47fa-9cfb-ce9230b21271_UrlFieldDescription'); ">
             <BR>
         */

            htmlWriter.AddAttribute(
                HtmlTextWriterAttribute.Class, "ms-formdescription");
            // Caption span with fixed English text; "&nbsp;(" goes through Write, so the entity
            // reaches the page as written rather than escaped.
            htmlWriter.RenderBeginTag(HtmlTextWriterTag.Span);
            htmlWriter.Write("Type the Web address:");
            htmlWriter.Write("&nbsp;(");
            htmlWriter.AddAttribute(
                HtmlTextWriterAttribute.Id,
                fld_prefix + "_UrlControlId");
            // The href passes the address input's ID to TestURL, so it must stay in step with the
            // ID given to the address input below.
            htmlWriter.AddAttribute(
                HtmlTextWriterAttribute.Href,
                "javascript:TestURL('" + 
                fld_prefix + "_UrlFieldUrl')");
            htmlWriter.AddAttribute(
                HtmlTextWriterAttribute.Target,
                "_self");
            htmlWriter.RenderBeginTag(HtmlTextWriterTag.A);
            htmlWriter.Write("Click here to test");
            htmlWriter.RenderEndTag(); //End of Anchor
            htmlWriter.Write(")");
            htmlWriter.Write("&nbsp;");
            htmlWriter.WriteBreak();
            htmlWriter.RenderEndTag(); //End of Span

            htmlWriter.AddAttribute(
                HtmlTextWriterAttribute.Name,
                fld_prefix + "_UrlFieldUrl");
            htmlWriter.AddAttribute(
                HtmlTextWriterAttribute.Type,
                "text");
            htmlWriter.AddAttribute(
                HtmlTextWriterAttribute.Value,
                "http://");
            htmlWriter.AddAttribute(
                HtmlTextWriterAttribute.Maxlength,
                "255");
            htmlWriter.AddAttribute(
                HtmlTextWriterAttribute.Id,
                fld_prefix + "_UrlFieldUrl");
            htmlWriter.AddAttribute(
                HtmlTextWriterAttribute.Title,
                "My Hyperlink");
            htmlWriter.AddAttribute(
                HtmlTextWriterAttribute.Class,
                "ms-long");
            htmlWriter.AddAttribute(
                HtmlTextWriterAttribute.Dir,
                "ltr");
            htmlWriter.AddAttribute("onfocus", "this.select()");
            htmlWriter.RenderBeginTag(HtmlTextWriterTag.Input);
            htmlWriter.RenderEndTag();
            htmlWriter.WriteBreak();

            htmlWriter.AddAttribute(
                HtmlTextWriterAttribute.Class,
                "ms-formdescription");
            htmlWriter.RenderBeginTag(HtmlTextWriterTag.Span);
            htmlWriter.Write("Type the description:");
            htmlWriter.Write("&nbsp;");
            htmlWriter.WriteBreak();
            htmlWriter.RenderEndTag(); //End of Span

            // Description input, with the same length limit and no default value.
            htmlWriter.AddAttribute(
                HtmlTextWriterAttribute.Name,
                fld_prefix + "_UrlFieldDescription");
            htmlWriter.AddAttribute(
                HtmlTextWriterAttribute.Type,
                "text");
            htmlWriter.AddAttribute(
                HtmlTextWriterAttribute.Maxlength,
                "255");
            htmlWriter.AddAttribute(
                HtmlTextWriterAttribute.Id,
                fld_prefix + "_UrlFieldDescription");
            htmlWriter.AddAttribute(
                HtmlTextWriterAttribute.Title,
                "Description");
            htmlWriter.AddAttribute(
                HtmlTextWriterAttribute.Class,
                "ms-long");
            htmlWriter.RenderBeginTag(HtmlTextWriterTag.Input);
            htmlWriter.RenderEndTag();
            htmlWriter.WriteBreak();

            if (auxiliary != null && auxiliary.Length > 0) {
                // "<br/>" separates the auxiliary markup from the break written after the
                // description input.
                htmlWriter.Write("<br/>" + auxiliary);
            }

            htmlWriter.RenderEndTag(); //End of Span

            htmlWriter.RenderEndTag(); //End of Td
            //</TD>

            htmlWriter.RenderEndTag(); //End of Tr
            //</TR>
            strWriter1.Close();

            return strWriter1.ToString();
        }
    }
}
