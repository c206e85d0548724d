/*
 * Renders a SharePoint-style form row for a multi-value lookup field and turns the posted picker
 * value back into a stored field value. GetMarkup reads every item of the lookup's target list and
 * packs each item's ID and lookup-column text into a "|t"-delimited string held in a hidden input.
 * It also emits two empty multi-select boxes, Add and Remove buttons, and a script that passes all
 * the element IDs to GipInitializeGroup. Marshall later reads the hidden "_MultiLookupPicker"
 * input from the posted pairs and rewrites its "|t" pairs as a ";#"-joined value under the field's
 * internal name. Every element name starts with "svform_" plus the internal name, so both methods
 * must build that prefix the same way.
 */
using System;
using System.Collections;
using System.IO;
using System.Web;
using System.Web.UI;
using System.Resources;
using System.Reflection;
using Microsoft.SharePoint;
using Microsoft.SharePoint.WebControls;

using ZenteVex.Core;
using ZenteVex.SVCore;
using ZenteVex.Model;

namespace ZenteVex.SharePoint.Impl {
    /// <summary>
    /// Form element for a lookup field that allows several values; the field passed in must be an
    /// SPFieldLookup, because GetMarkup casts it.
    /// </summary>
    public class SharePointFieldFormElementLookupMultiImpl :
        SharePointFieldFormElementCommon, ISharePointFieldFormElement {
        /// <summary>
        /// Extra markup appended as given inside the field's span, after the picker table; null or
        /// empty means nothing is appended.
        /// </summary>
        private string auxiliary;

        public SharePointFieldFormElementLookupMultiImpl(
            SPField theField) : 
            base(theField) {
            // No Op
        }

        public SharePointFieldFormElementLookupMultiImpl(SPField theField,
                                        string theAuxiliary) : base(theField) {
            auxiliary = theAuxiliary;
        }

        /// <summary>
        /// Always returns null, meaning no error message for this field whatever was posted.
        /// </summary>
        public string Validate(IKeyValuePairCollection h) {
            return null;
        }

        /// <summary>
        /// Renders with an empty key/value collection.
        /// </summary>
        public string GetMarkup() {
            return GetMarkup(new KeyValuePairCollectionHashtableImpl(new Hashtable()));
        }

        /// <summary>
        /// Builds the whole row in memory and returns it as one string; h is only written to the
        /// debug log.
        /// </summary>
        public string GetMarkup(IKeyValuePairCollection h) {
            trace_logger.Entering();

            if (logger.IsDebugEnabled) {
                logger.Debug("Field Name: {0}", Name);
                logger.Debug("Key Value Pair Collection: {0}", LogUtility.GetString(h));
            }

            SPFieldLookup lookupField = (SPFieldLookup)Field;

            // LookupList holds the target list's ID as text, which is parsed into a Guid and
            // looked up in the same web as the field's own list; a malformed ID makes the Guid
            // constructor throw.
            SPList theList = Field.ParentList.ParentWeb.Lists[new Guid(lookupField.LookupList)];

            // Items returns every item of the target list, so the picker offers the whole list.
            SPListItemCollection theCol = theList.Items;

            // Holds the lookup-column text for each item; resultText holds the matching item ID at
            // the same index.
            ArrayList resultVal = new ArrayList();
            ArrayList resultText = new ArrayList();
            string lookupFieldName = lookupField.LookupField;

            if ( logger.IsDebugEnabled ) {
                logger.Debug("Field Name: {0}", lookupFieldName);
            }

            foreach (SPListItem item in theCol ) {
                // Convert.ToString turns a missing column value into an empty string instead of
                // null.
                resultVal.Add(Convert.ToString(item[lookupFieldName]));
                resultText.Add(item.ID);
            }

            // Each item adds four "|t"-terminated parts: ID, lookup text, then two single-space
            // parts. Example: items 4851 "Alpha" and 4852 "Beta" give "4851|tAlpha|t |t
            // |t4852|tBeta|t |t |t".
            StringWriter sw001 = new StringWriter();
            for(int i = 0;i < resultVal.Count; i++) {
                sw001.Write(resultText[i].ToString());
                sw001.Write("|t");
                sw001.Write((string)resultVal[i]);
                sw001.Write("|t");
                sw001.Write(" |t");
                sw001.Write(" |t");
            }
            sw001.Close();

            StringWriter strWriter1 = new StringWriter();
            HtmlTextWriter htmlWriter = new HtmlTextWriter(strWriter1);

            //<Markup><TR class="ms-formLabel" vAlign="top" width="190" noWrap="true">
            htmlWriter.RenderBeginTag(HtmlTextWriterTag.Tr);
            htmlWriter.AddAttribute(HtmlTextWriterAttribute.Nowrap, "true");
            htmlWriter.AddAttribute(HtmlTextWriterAttribute.Valign, "top");
            htmlWriter.AddAttribute(HtmlTextWriterAttribute.Width, "190px");
            htmlWriter.AddAttribute(HtmlTextWriterAttribute.Class, "ms-formlabel");
            htmlWriter.RenderBeginTag(HtmlTextWriterTag.Td);

            //<H3 class="ms-standardheader">
            htmlWriter.AddAttribute(HtmlTextWriterAttribute.Class, "ms-standardheader");
            htmlWriter.RenderBeginTag(HtmlTextWriterTag.H3);

            htmlWriter.RenderBeginTag(HtmlTextWriterTag.Nobr);
            htmlWriter.WriteEncodedText(Name);
            // Required fields get a " *" marker in a separate span after the encoded display name.
            if (Field.Required) {
                htmlWriter.AddAttribute(HtmlTextWriterAttribute.Class, "ms-formvalidation");
                htmlWriter.RenderBeginTag(HtmlTextWriterTag.Span);
                htmlWriter.Write(" *");
                htmlWriter.RenderEndTag();
            }
            htmlWriter.RenderEndTag(); //end nobr
            htmlWriter.RenderEndTag(); //end H3
            htmlWriter.RenderEndTag(); //end Td
            //</H3>
            
            //<TD vAlign="top" width="400" class="ms-formBody" dir="none">
            htmlWriter.AddAttribute(HtmlTextWriterAttribute.Valign, "top");
            htmlWriter.AddAttribute(HtmlTextWriterAttribute.Class, "ms-formbody");
            htmlWriter.AddAttribute(HtmlTextWriterAttribute.Width, "400px");
            htmlWriter.RenderBeginTag(HtmlTextWriterTag.Td);
            htmlWriter.AddAttribute(HtmlTextWriterAttribute.Dir, "none");
            htmlWriter.RenderBeginTag(HtmlTextWriterTag.Span);

            // Every id and name below, and the script variable, share this prefix, so two fields
            // with the same internal name on one page would produce the same IDs.
            string fldPrefix = "svform_" + InternalName;
            //<INPUT id="<fldprefix>_MultiLookupPicker" type="hidden" name="<fldprefix>_MultiLookupPicker"/>
            htmlWriter.AddAttribute(HtmlTextWriterAttribute.Id, fldPrefix + "_MultiLookupPicker");
            htmlWriter.AddAttribute(HtmlTextWriterAttribute.Name, fldPrefix + "_MultiLookupPicker");
            htmlWriter.AddAttribute(HtmlTextWriterAttribute.Type, "hidden");
            htmlWriter.RenderBeginTag(HtmlTextWriterTag.Input);
            htmlWriter.RenderEndTag();

            //<INPUT id="<fldprefix>_MultiLookupPicker_data" type="hidden" value="1|t4851|t5|t4852|t" name="<fldprefix>_MultiLookupPicker_data">
            htmlWriter.AddAttribute(HtmlTextWriterAttribute.Id, fldPrefix + "_MultiLookupPicker_data");
            htmlWriter.AddAttribute(HtmlTextWriterAttribute.Name, fldPrefix + "_MultiLookupPicker_data");
            htmlWriter.AddAttribute(HtmlTextWriterAttribute.Type, "hidden");
            htmlWriter.AddAttribute(HtmlTextWriterAttribute.Value, sw001.ToString());
            htmlWriter.RenderBeginTag(HtmlTextWriterTag.Input);
            htmlWriter.RenderEndTag();

            //<INPUT id="svform_Locked2_MultiLookupPicker_initial" type="hidden" value="1|t4851|t5|t4852|t" name="svform_Locked2_MultiLookupPicker_initial">
            htmlWriter.AddAttribute(HtmlTextWriterAttribute.Id, fldPrefix + "_MultiLookupPicker_initial");
            htmlWriter.AddAttribute(HtmlTextWriterAttribute.Name, fldPrefix + "_MultiLookupPicker_initial");
            htmlWriter.AddAttribute(HtmlTextWriterAttribute.Type, "hidden");
            htmlWriter.AddAttribute(HtmlTextWriterAttribute.Value, "");
            htmlWriter.RenderBeginTag(HtmlTextWriterTag.Input);
            htmlWriter.RenderEndTag();

            //<TABLE class="ms-long" cellSpacing="0" cellPadding="0" border="0">
            htmlWriter.AddAttribute(HtmlTextWriterAttribute.Class, "ms-long");
            htmlWriter.AddAttribute(HtmlTextWriterAttribute.Cellpadding, "0");
            htmlWriter.AddAttribute(HtmlTextWriterAttribute.Cellspacing, "0");
            htmlWriter.AddAttribute(HtmlTextWriterAttribute.Border, "0");
            htmlWriter.RenderBeginTag(HtmlTextWriterTag.Table);

            //<TR>
            htmlWriter.RenderBeginTag(HtmlTextWriterTag.Tr);
            //<TD style="WIDTH: 168px" class="ms-input">
            htmlWriter.AddAttribute(HtmlTextWriterAttribute.Class, "ms-input");
            htmlWriter.RenderBeginTag(HtmlTextWriterTag.Td);

            //<DIV style="WIDTH: 143px; HEIGHT: 125px; OVERFLOW: scroll">
            htmlWriter.AddAttribute(HtmlTextWriterAttribute.Style, "width:143px;height:125px;overflow:scroll");
            htmlWriter.RenderBeginTag(HtmlTextWriterTag.Div);

            //<SELECT onchange="GipSelectCandidateItems(<fldprefix>_MultiLookupPicker_m);" id="<fldprefix>_SelectCandidate" multiple name="<fldprefix>_SelectCandidate" ondblclick="GipAddSelectedItems(<fldprefix>_MultiLookupPicker_m); return false;" onkeydown="GipHandleHScroll(event)">
            htmlWriter.AddAttribute(HtmlTextWriterAttribute.Name, fldPrefix + "_SelectCandidate");
            htmlWriter.AddAttribute(HtmlTextWriterAttribute.Id, fldPrefix + "_SelectCandidate");
            htmlWriter.AddAttribute("multiple", "multiple");
            htmlWriter.AddAttribute(HtmlTextWriterAttribute.Onchange, "GipSelectCandidateItems(" + fldPrefix + "_MultiLookupPicker_m);");
            htmlWriter.AddAttribute("ondblclick", "GipAddSelectedItems(" + fldPrefix + "_MultiLookupPicker_m); return false;");
            htmlWriter.AddAttribute("onkeydown", "GipHandleHScroll(event)");
            htmlWriter.RenderBeginTag(HtmlTextWriterTag.Select);             

            //<OPTION selected value="1;#Item1">Item1</OPTION> ...
            htmlWriter.RenderEndTag(); //end of select
            htmlWriter.RenderEndTag(); //end of Div
            htmlWriter.RenderEndTag(); //end of Td

            //<TD style="PADDING-LEFT: 10px">< /TD>
            htmlWriter.AddAttribute(HtmlTextWriterAttribute.Style, "padding-left:10px");
            htmlWriter.RenderBeginTag(HtmlTextWriterTag.Td);
            htmlWriter.RenderEndTag();

            //<TD class="ms-input" valign="middle" align="center">
            htmlWriter.AddAttribute(HtmlTextWriterAttribute.Align, "center");
            htmlWriter.AddAttribute(HtmlTextWriterAttribute.Valign, "middle");
            htmlWriter.AddAttribute(HtmlTextWriterAttribute.Class, "ms-input");
            htmlWriter.RenderBeginTag(HtmlTextWriterTag.Td);

            htmlWriter.AddAttribute(HtmlTextWriterAttribute.Id, fldPrefix + "_AddButton");
            htmlWriter.AddAttribute(HtmlTextWriterAttribute.Class, "ms-buttonheightwidth");
            // Each handler returns false after its call, which stops the button's default browser
            // action.
            htmlWriter.AddAttribute(HtmlTextWriterAttribute.Onclick, "GipAddSelectedItems(" + fldPrefix + "_MultiLookupPicker_m); return false;");
            //<BUTTON id="<fldprefix>_AddButton" class="ms-buttonheightwidth" onclick="GipAddSelectedItems(<fldprefix>_MultiLookupPicker_m); return false;" type="button">Add</BUTTON>
            htmlWriter.RenderBeginTag(HtmlTextWriterTag.Button);
            // Button captions come from the resource file through rm rather than literals.
            htmlWriter.Write(rm.GetString("SharePoint.Impl.SharePointFieldFormElementLookupMultiImpl.Add"));
            htmlWriter.RenderEndTag();
            htmlWriter.WriteBreak();
            htmlWriter.WriteBreak();

            //<BUTTON id="<fldprefix>_RemoveButton" class="ms-buttonheightwidth" onclick="GipRemoveSelectedItems(<fldprefix>_MultiLookupPicker_m); return false;" type="button">Remove</BUTTON>
            htmlWriter.AddAttribute(HtmlTextWriterAttribute.Id, fldPrefix + "_RemoveButton");
            htmlWriter.AddAttribute(HtmlTextWriterAttribute.Class, "ms-buttonheightwidth");
            htmlWriter.AddAttribute(HtmlTextWriterAttribute.Onclick, "GipRemoveSelectedItems(" + fldPrefix + "_MultiLookupPicker_m); return false;");
            htmlWriter.RenderBeginTag(HtmlTextWriterTag.Button);
            htmlWriter.Write(rm.GetString("SharePoint.Impl.SharePointFieldFormElementLookupMultiImpl.Remove"));
            htmlWriter.RenderEndTag();
            htmlWriter.RenderEndTag(); //end of Td

            //<TD style="PADDING-LEFT: 10px">< /TD>
            htmlWriter.AddAttribute(HtmlTextWriterAttribute.Style, "padding-left:10px");
            htmlWriter.RenderBeginTag(HtmlTextWriterTag.Td);
            htmlWriter.RenderEndTag();
            //<TD style="WIDTH: 168px" class="ms-input">
            htmlWriter.AddAttribute(HtmlTextWriterAttribute.Class, "ms-input");
            htmlWriter.RenderBeginTag(HtmlTextWriterTag.Td);
            //<DIV style="WIDTH: 143px; HEIGHT: 125px; OVERFLOW: scroll">
            htmlWriter.AddAttribute(HtmlTextWriterAttribute.Style, "width:143px;height:125px;overflow:scroll");
            htmlWriter.RenderBeginTag(HtmlTextWriterTag.Div);

            //<SELECT onchange="GipSelectResultItems(<fldprefix>_MultiLookupPicker_m);" id="<fldprefix>_SelectResult" multiple   ondblclick="GipRemoveSelectedItems(<fldprefix>_MultiLookupPicker_m); return false;" name="<fldprefix>_SelectResult" onkeydown="GipHandleHScroll(event)">
            htmlWriter.AddAttribute(HtmlTextWriterAttribute.Name, fldPrefix + "_SelectResult");
            htmlWriter.AddAttribute(HtmlTextWriterAttribute.Id, fldPrefix + "_SelectResult");
            htmlWriter.AddAttribute("multiple", "multiple");
            htmlWriter.AddAttribute(HtmlTextWriterAttribute.Onchange, "GipSelectResultItems(" + fldPrefix + "_MultiLookupPicker_m);");
            htmlWriter.AddAttribute("ondblclick", "GipRemoveSelectedItems(" + fldPrefix + "_MultiLookupPicker_m); return false;");
            htmlWriter.AddAttribute("onkeydown", "GipHandleHScroll(event)");
            htmlWriter.RenderBeginTag(HtmlTextWriterTag.Select);
            //<OPTION value="1;#5500;#7800">Item1 </OPTION> ...
            htmlWriter.RenderEndTag(); //end of Select
            htmlWriter.RenderEndTag(); //end of Div
            htmlWriter.RenderEndTag(); //end of Td

            htmlWriter.RenderEndTag(); //end of Tr
            htmlWriter.RenderEndTag(); //end of table

            //Write the auxiliary info
            if (auxiliary != null && auxiliary.Length > 0) {
                // Placed after the table but still inside the span, so it appears below the
                // picker.
                htmlWriter.Write(auxiliary);
            }

            htmlWriter.RenderEndTag(); //end of Span

            //</TD>
            htmlWriter.RenderEndTag(); //end of Td

            //</TR>
            htmlWriter.RenderEndTag(); //end of Tr
            
            //<SCRIPT language="javascript">var svform_Locked2_MultiLookupPicker_m = new Object(); GipInitializeGroup(svform_Locked2_MultiLookupPicker_m, "", "svform_Locked2_SelectCandidate", "svform_Locked2_SelectResult", "", "svform_Locked2_AddButton", "svform_Locked2_RemoveButton", "svform_Locked2_MultiLookupPicker_data", "svform_Locked2_MultiLookupPicker_initial", "svform_Locked2_MultiLookupPicker", 0, true, true);</SCRIPT>
            htmlWriter.AddAttribute("language", "javascript");
            // Emitted after the closing Tr; it declares the state object the handlers use, then
            // passes it and the element IDs to GipInitializeGroup, with empty strings in the
            // second and fifth argument positions.
            htmlWriter.RenderBeginTag(HtmlTextWriterTag.Script);
            htmlWriter.WriteLine("var " + fldPrefix + "_MultiLookupPicker_m = new Object();");
            htmlWriter.WriteLine("GipInitializeGroup(" + fldPrefix + "_MultiLookupPicker_m, \"\", \"" + fldPrefix + "_SelectCandidate\", \"" + fldPrefix + "_SelectResult\", \"\", \"" + fldPrefix + "_AddButton\", \"" + fldPrefix + "_RemoveButton\", \"" + fldPrefix + "_MultiLookupPicker_data\", \"" + fldPrefix + "_MultiLookupPicker_initial\", \"" + fldPrefix + "_MultiLookupPicker\", 0, true, true);");
            htmlWriter.RenderEndTag();

            // Closing the StringWriter leaves ToString usable, so the markup is read afterwards.
            strWriter1.Close();

            string strMarkup = strWriter1.ToString();

            if (logger.IsDebugEnabled) {
                logger.Debug("Return: {0}", strMarkup);
            }

            trace_logger.Exiting();

            return strMarkup;
        }

        /// <summary>
        /// Reads the picker's posted value and appends one SVKeyValuePair for this field to
        /// theKeyValuePairList; the incoming collection is only read.
        /// </summary>
        public override void Marshall(IKeyValuePairCollection theKeyValuePairs, 
                                      IList theKeyValuePairList) {
            trace_logger.Entering();

            // Must match the hidden input name GetMarkup renders from "svform_" and the internal
            // name.
            string param = "svform_" + Field.InternalName + "_MultiLookupPicker";

            string strIdValue = theKeyValuePairs.GetValue(param);

            /*multi lookup separator is: |t*/

            string[] id_val = strIdValue.Split(new string[]{"|t"}, StringSplitOptions.None);

            StringWriter sw001 = new StringWriter();

            //change to ";#" seperartor, start from id and val
            for (int i = 0; i + 1 < id_val.Length; i += 2) {
                sw001.Write(id_val[i]);
                sw001.Write(";#");
                sw001.Write(id_val[i + 1]);
                if (i + 3 < id_val.Length) {
                    sw001.Write(";#");
                }
            }
            sw001.Close();
            // Stored under the field's internal name, not under the "svform_" form name.
            SVKeyValuePair kvp = new SVKeyValuePair(Field.InternalName,sw001.ToString());
            theKeyValuePairList.Add(kvp);

            trace_logger.Exiting();
        }

        #region Member Fields
        /// <summary>
        /// Resource lookup with base name "ZenteVex.ZenteVex" in this assembly, used for the button
        /// captions.
        /// </summary>
        private static ResourceManager rm = 
                new ResourceManager(
                    "ZenteVex.ZenteVex", 
                    Assembly.GetExecutingAssembly());

        /// <summary>
        /// Loggers named after this class; logger takes the debug output and trace_logger the entry
        /// and exit records.
        /// </summary>
        private static SVLogger logger = 
                SVLogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType.ToString());
        private static SVLogger trace_logger = 
                SVLogManager.GetLogger("Trace." + MethodBase.GetCurrentMethod().DeclaringType.ToString());
        private static SVLogger timer_logger = 
                SVLogManager.GetLogger("Timer." + MethodBase.GetCurrentMethod().DeclaringType.ToString()); 
        #endregion
    }
}
