/*
 * Renders a SharePoint field as a read-only form row: a label cell with the display name and a
 * value cell with the field's formatted value as escaped text. GetMarkup tidies user and
 * multi-choice values before encoding them, and Validate accepts any input.
 */
using System;
using System.Reflection;
using System.Text;
using Microsoft.SharePoint;
using ZenteVex.Core;
using ZenteVex.SVCore;
using System.Resources;

namespace ZenteVex.SharePoint.Impl
{
    /// <summary>  
    ///  
    /// Provide the HTML for a read-only field. 
    /// 
    /// </summary>
    public class SharePointFieldFormElementReadOnlyImpl : SharePointFieldFormElementCommon, ISharePointFieldFormElement
    {
        /// <summary>
        /// Loggers are named from the declaring type, and the "Trace." and "Timer." prefixes
        /// separate entry and exit tracing.
        /// </summary>
        private static SVLogger logger = SVLogManager.GetLogger(MethodInfo.GetCurrentMethod().DeclaringType.ToString());
        private static SVLogger trace_logger = SVLogManager.GetLogger("Trace." + MethodInfo.GetCurrentMethod().DeclaringType.ToString());
        private static SVLogger timer_logger = SVLogManager.GetLogger("Timer." + MethodInfo.GetCurrentMethod().DeclaringType.ToString());
        private static ResourceManager rm = new ResourceManager("ZenteVex.ZenteVex", Assembly.GetExecutingAssembly());

        public SharePointFieldFormElementReadOnlyImpl(SPField theField)
            : base(theField)
        {
        }

        /// <summary>
        /// Always returns null, which is the result the multi-choice element gives for a field with
        /// no error, so a read-only field never reports one.
        /// </summary>
        public string Validate(ZenteVex.Core.IKeyValuePairCollection h)
        {
            return null;
        }

        public String GetMarkup(ZenteVex.Core.IKeyValuePairCollection h)
        {
            trace_logger.Entering();

            if (logger.IsDebugEnabled)
            {
                logger.Debug("Field Name: {0}", Name);
                logger.Debug("Key Value Pair Collection: {0}", LogUtility.GetString(h));
            }

            // Uses the collection's formatted value rather than the raw stored one.
            String theValue = SVUtility.SafeToString(h.GetFormattedValue(Field.InternalName));

            if (Field.Type == SPFieldType.User)
            {
                // For user fields, StripId removes the id part before display.
                theValue = SVUtility.StripId(theValue);
            }
            else if (Field.Type == SPFieldType.MultiChoice)
            {
                // Strips ';' and '#' characters from both ends, then turns inner delimiters into
                // readable separators. Example: ";#Red;#Blue;#" becomes "Red;#Blue" and then "Red;
                // Blue".
                theValue = theValue.Trim(new char[] { ';', '#' });
                theValue = theValue.Replace(";#", "; ");
            }

            // Encoding comes first so the value's own markup is escaped while the <br> tags added
            // next survive. "\r\n" is replaced before "\n" so a Windows line end yields one <br>
            // and no stray carriage return.
            theValue = System.Web.HttpUtility.HtmlEncode(theValue);
            theValue = theValue.Replace("\r\n", "<br>");
            theValue = theValue.Replace("\n", "<br>");

            // An empty value becomes a non-breaking space so the value cell is not left empty.
            if (theValue.Length == 0)
            {
                theValue = "&nbsp;";
            }

            using (System.IO.StringWriter theStringWriter = new System.IO.StringWriter())
            {
                System.Web.UI.HtmlTextWriter theHTMLTextWriter = new System.Web.UI.HtmlTextWriter(theStringWriter);

                theHTMLTextWriter.RenderBeginTag(System.Web.UI.HtmlTextWriterTag.Tr);
                theHTMLTextWriter.AddAttribute(System.Web.UI.HtmlTextWriterAttribute.Nowrap, "true");
                theHTMLTextWriter.AddAttribute(System.Web.UI.HtmlTextWriterAttribute.Valign, "top");
                theHTMLTextWriter.AddAttribute(System.Web.UI.HtmlTextWriterAttribute.Width, "190px");
                theHTMLTextWriter.AddAttribute(System.Web.UI.HtmlTextWriterAttribute.Class, "ms-formlabel");
                theHTMLTextWriter.RenderBeginTag(System.Web.UI.HtmlTextWriterTag.Td);

                theHTMLTextWriter.AddAttribute(System.Web.UI.HtmlTextWriterAttribute.Class, "ms-standardheader");
                theHTMLTextWriter.RenderBeginTag(System.Web.UI.HtmlTextWriterTag.H3);
                theHTMLTextWriter.RenderBeginTag(System.Web.UI.HtmlTextWriterTag.Nobr);
                theHTMLTextWriter.Write(Name);
                // These close Nobr, H3 and the label Td; unlike the multi-choice element, no
                // required marker is drawn.
                theHTMLTextWriter.RenderEndTag();
                theHTMLTextWriter.RenderEndTag();
                theHTMLTextWriter.RenderEndTag();
                theHTMLTextWriter.AddAttribute(System.Web.UI.HtmlTextWriterAttribute.Valign, "top");
                theHTMLTextWriter.AddAttribute(System.Web.UI.HtmlTextWriterAttribute.Width, "400px");
                theHTMLTextWriter.AddAttribute(System.Web.UI.HtmlTextWriterAttribute.Class, "ms-formbody");
                theHTMLTextWriter.RenderBeginTag(System.Web.UI.HtmlTextWriterTag.Td);
                theHTMLTextWriter.RenderBeginTag(System.Web.UI.HtmlTextWriterTag.Span);
                // Written as-is because theValue is already encoded and holds intended <br> tags;
                // encoding it again would show those tags as text.
                theHTMLTextWriter.Write(theValue);
                theHTMLTextWriter.RenderEndTag();
                theHTMLTextWriter.RenderEndTag();
                theHTMLTextWriter.RenderEndTag();

                theStringWriter.Close();
                String theReturn = theStringWriter.ToString();

                if (logger.IsDebugEnabled)
                {
                    logger.Debug("Markup return: {0}", theReturn);
                }

                trace_logger.Exiting();
                return theReturn;
            }
        }

        /// <summary>
        /// Renders against an empty collection, so no supplied value is shown.
        /// </summary>
        public String GetMarkup()
        {
            return GetMarkup(new KeyValuePairCollectionHashtableImpl(new System.Collections.Hashtable()));
        }
    }
}
