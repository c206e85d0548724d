/*
 * Builds the history control text from the ctlHistory resource. The display settings, two sizes
 * and an image URL go through getVariantValue under the binding, and three flags are written as
 * "-1" or "0". Utils.ReplaceKeys then combines the resource with the table. ToString lists every
 * setting on one line.
 */
using System.Collections;
using ComposerFormPackager.Properties;

namespace Talberen.Composer
{
    class FormControl_History : FormCustomControl
    {
        public string historytype { get; set; }
        public string graphictype { get; set; }
        public bool highlightactivetask { get; set; }
        public bool historyintooltips { get; set; }
        public bool historyinlightbox { get; set; }
        /// <summary>
        /// Width and height are kept as strings and handed on without parsing or range checks.
        /// </summary>
        public string graphicwidth { get; set; }
        public string graphicheight { get; set; }
        public string imageurl { get; set; }

        public override string ToString()
        {
            return "FormControl_History: " +
                "binding(" + binding + ") " +
                "historytype(" + historytype + ") " +
                "graphictype(" + graphictype + ") " +
                "highlightactivetask(" + highlightactivetask + ") " +
                "historyintooltips(" + historyintooltips + ") " +
                "historyinlightbox(" + historyinlightbox + ") " +
                "graphicwidth(" + graphicwidth + ") " +
                "graphicheight(" + graphicheight + ") " +
                "imageurl(" + imageurl + ")";
        }

        public override string processCustomControl()
        {
            Hashtable h = new Hashtable();
            // Unlike the other keys, binding is stored raw, without going through getVariantValue
            // or Utils.getXPathName.
            h["binding"] = binding;
            h["HistoryType"] = getVariantValue(binding, "HistoryType", historytype);
            h["GraphicType"] = getVariantValue(binding, "GraphicType", graphictype);
            // The three flags map true to "-1" and false to "0"; getVariantValue receives that
            // text, not the bool.
            h["HighlightActiveTask"] = getVariantValue(binding, "HighlightActiveTask", highlightactivetask == true ? "-1" : "0");
            h["HistoryInTooltips"] = getVariantValue(binding, "HistoryInTooltips", historyintooltips == true ? "-1" : "0");
            h["HistoryInLightBox"] = getVariantValue(binding, "HistoryInLightBox", historyinlightbox == true ? "-1" : "0");
            h["GraphicWidth"] = getVariantValue(binding, "GraphicWidth", graphicwidth);
            h["GraphicHeight"] = getVariantValue(binding, "GraphicHeight", graphicheight);
            h["ImageUrl"] = getVariantValue(binding, "ImageUrl", imageurl);
            return Utils.ReplaceKeys(Resources.ctlHistory, h);
        }
    }
}
