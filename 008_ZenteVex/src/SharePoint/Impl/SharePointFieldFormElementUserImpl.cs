/*
 * Renders a people-picker form row for a user field as a select box, checks required input, and
 * turns posted selections into a stored value. GetMarkup gathers candidate users with elevated
 * privileges, either every user of the current web or the members of the field's selection group.
 * Each candidate is reduced to a list whose first two entries are ID and name, and those whose IDs
 * appear in the ";#" value found under the field's internal name are marked selected. Validate and
 * Marshall both read the posted "svform_"-prefixed parameter, and Marshall joins all its values
 * with ";#". A short script registers the field title against its element name in SVFormFieldMap.
 */
using System;
using System.IO;
using System.Web;
using System.Web.UI;
using System.Collections;
using Microsoft.SharePoint;
using Microsoft.SharePoint.WebControls;
using System.Reflection;
using System.Resources;
using System.Data;

using ZenteVex.SVCore;
using ZenteVex.Core;
using ZenteVex.Model;

namespace ZenteVex.SharePoint.Impl {
    /// <summary>
    /// Form element for a user field; Field must be an SPFieldUser, because GetMarkup casts it.
    /// </summary>
    public class SharePointFieldFormElementUserImpl :
        SharePointFieldFormElementCommon,ISharePointFieldFormElement {

        /// <summary>
        /// Extra markup written after the select when non-empty.
        /// </summary>
        private string auxiliary;

        public SharePointFieldFormElementUserImpl(SPField theField) : base(theField) {
            // No Op
        }

        public SharePointFieldFormElementUserImpl(SPField theField, string theAuxiliary) : base(theField) {
            auxiliary = theAuxiliary;
        }

        /// <summary>
        /// Returns a "required" message formatted with the field title, or null when the field is
        /// optional or a non-empty value was posted.
        /// </summary>
        public string Validate(IKeyValuePairCollection h) {
            string errorMessage = null;

            string param = "svform_" + Field.InternalName;

            if (Field.Required) {
                // A posted empty string, such as the blank option of a single select, counts as
                // missing.
                if (h.GetValue(param) == null || h.GetValue(param).Length == 0) {
                    errorMessage = string.Format(rm.GetString("SharePoint.Impl.SharePointField.Required"), Field.Title);
                }
            }
            
            return errorMessage;
        }

        /// <summary>
        /// Renders with nothing preselected by passing an empty collection.
        /// </summary>
        public string GetMarkup() {
            return GetMarkup(new KeyValuePairCollectionHashtableImpl(new Hashtable()));
        }

        public string GetMarkup(IKeyValuePairCollection h) {
            // The current request's web; its site and web IDs are reopened under elevated
            // privileges below.
            SPWeb theWeb = SPControl.GetContextWeb(HttpContext.Current);

            SPFieldUser theFieldUser = (SPFieldUser) Field;

            StringWriter strWriter1 = new StringWriter();

            string[] hdrValue = null;

            // h is keyed by the bare internal name, not the "svform_" form name. Splitting
            // "3;#Ann;#7;#Bob" gives "3","Ann","7","Bob", and the even positions hold the IDs
            // compared below.
            if (h.GetValue(Field.InternalName) != null) {
                string keyString = h.GetValue(Field.InternalName).ToString();
                if (keyString != null) {
                    hdrValue = keyString.Split(new string[] { ";#" }, StringSplitOptions.None);
                }
            }

            HtmlTextWriter htmlWriter = new HtmlTextWriter(strWriter1);
            htmlWriter.RenderBeginTag(HtmlTextWriterTag.Tr);
            htmlWriter.AddAttribute(HtmlTextWriterAttribute.Nowrap, "true");
            htmlWriter.AddAttribute(HtmlTextWriterAttribute.Valign, "top");
            htmlWriter.AddAttribute(HtmlTextWriterAttribute.Width, "190px");
            htmlWriter.AddAttribute(HtmlTextWriterAttribute.Class, "ms-formlabel");
            htmlWriter.RenderBeginTag(HtmlTextWriterTag.Td);

            htmlWriter.AddAttribute(HtmlTextWriterAttribute.Class, "ms-standardheader");
            htmlWriter.RenderBeginTag(HtmlTextWriterTag.H3);

            htmlWriter.RenderBeginTag(HtmlTextWriterTag.Nobr);
            htmlWriter.WriteEncodedText(Name);
            if (Field.Required) {
                htmlWriter.AddAttribute(HtmlTextWriterAttribute.Class, "ms-formvalidation");
                htmlWriter.RenderBeginTag(HtmlTextWriterTag.Span);
                htmlWriter.Write(" *");
                htmlWriter.RenderEndTag();
            }
            htmlWriter.RenderEndTag(); //end nobr
            htmlWriter.RenderEndTag(); //end H3
            htmlWriter.RenderEndTag(); //end Td

            IList theUsers = null;
            // Runs the lookup under elevated privileges; theUsers is assigned inside the delegate
            // and read after it returns.
            SVCoreUtility.RunWithElevatedPrivileges(delegate() {
                using (SiteWebPair swp = SVCoreUtility.GetSiteWebPair(theWeb.Site.ID, theWeb.ID)) {
                    SPSite theSite = swp.Site;
                    SPWeb site = swp.Web;
                    // A selection group of zero means no group, so every user of the web is
                    // offered.
                    if (theFieldUser.SelectionGroup == 0) {
                        theUsers = SVUtility.GetUserCollection(site).GetAll();
                        // Each user object is replaced in place by a list of ID, Name, LoginName
                        // and Email, the shape the rendering loop casts to IList.
                        for (int i = 0; i < theUsers.Count; i++) {
                            ISVUser user = (ISVUser)theUsers[i];
                            IList user_list = new ArrayList();
                            user_list.Add(user.ID);
                            user_list.Add(user.Name);
                            user_list.Add(user.LoginName);
                            user_list.Add(user.Email);
                            theUsers[i] = user_list;
                        }
                    }
                    else {
                        // The group's name is passed to GetUsersForRole; the loop below expects
                        // each returned entry to be an IList starting with ID and display name as
                        // well.
                        SPGroup theGroup = theWeb.Groups.GetByID(theFieldUser.SelectionGroup);
                        using (RemoteInterfaceFactory factory = new RemoteInterfaceFactory()) {
                            theUsers = factory.Loader.GetUsersForRole(theGroup.Name, theWeb.Site.ID, theWeb.ID);
                        }
                    }
                }
            });

            string fld_prefix = "svform_" + InternalName;
            // Encoded for use inside the single-quoted JavaScript strings of the onchange handler
            // and the trailing script.
            string jsTitle = HttpUtility.JavaScriptStringEncode(Field.Title);

            htmlWriter.AddAttribute(HtmlTextWriterAttribute.Valign, "top");
            htmlWriter.AddAttribute(HtmlTextWriterAttribute.Width, "400px");
            htmlWriter.AddAttribute(HtmlTextWriterAttribute.Class, "ms-formbody");
            htmlWriter.RenderBeginTag(HtmlTextWriterTag.Td);

            htmlWriter.AddAttribute(HtmlTextWriterAttribute.Dir, "none");
            htmlWriter.RenderBeginTag(HtmlTextWriterTag.Span);
            htmlWriter.AddAttribute(HtmlTextWriterAttribute.Name, fld_prefix);
            htmlWriter.AddAttribute(HtmlTextWriterAttribute.Id, fld_prefix);
            htmlWriter.AddAttribute(HtmlTextWriterAttribute.Onchange, "SVFireFormEvents('" + jsTitle + "')");

            // The select allows several choices only when the field allows multiple values.
            if (theFieldUser.AllowMultipleValues) {
                htmlWriter.AddAttribute(HtmlTextWriterAttribute.Multiple, "multiple");
            }

            htmlWriter.RenderBeginTag(HtmlTextWriterTag.Select);
            // A single-value select gets a leading blank option, and Validate treats its empty
            // value as missing.
            if (!theFieldUser.AllowMultipleValues) {
                htmlWriter.AddAttribute(HtmlTextWriterAttribute.Value, "");
                htmlWriter.RenderBeginTag(HtmlTextWriterTag.Option);
                htmlWriter.Write("");
                htmlWriter.RenderEndTag();
            }
            if (theUsers != null) {
                for (int i = 0; i < theUsers.Count; i++) {
                    IList user = (IList)theUsers[i];
                    // Only even positions of hdrValue, the IDs, are compared; break stops at the
                    // first match so "selected" is added once.
                    if (hdrValue != null) {
                        for (int j = 0; j < hdrValue.Length; j += 2) {
                            if (hdrValue[j] == user[0].ToString()) {
                                htmlWriter.AddAttribute(HtmlTextWriterAttribute.Selected, "selected");
                                break;
                            }
                        }
                    }
                    // Option value is "ID;#Name", for example "3;#Ann", and this is what the
                    // browser posts for each chosen option.
                    htmlWriter.AddAttribute(HtmlTextWriterAttribute.Value, user[0].ToString() + ";#" + user[1].ToString());

                    htmlWriter.RenderBeginTag(HtmlTextWriterTag.Option);
                    htmlWriter.WriteEncodedText(user[1].ToString());
                    htmlWriter.RenderEndTag();
                }
            }
            htmlWriter.RenderEndTag();

            //Write the auxiliary info
            if (auxiliary != null && auxiliary.Length > 0) {
                htmlWriter.Write("<br/>" + auxiliary);
            }

            htmlWriter.RenderEndTag(); //end Span

            htmlWriter.RenderEndTag(); //end Td

            htmlWriter.RenderEndTag(); //end Tr

            // The script assigns into SVFormFieldMap, so that object must already exist on the
            // page when it runs.
            htmlWriter.AddAttribute("language", "javascript");
            htmlWriter.RenderBeginTag(HtmlTextWriterTag.Script);
            htmlWriter.Write("SVFormFieldMap['" + jsTitle + "'] = '" + fld_prefix + "';");
            htmlWriter.RenderEndTag();

            strWriter1.Close();

            string strMarkup = strWriter1.ToString();

            return strMarkup;
        }

        /// <summary>
        /// Adds a pair only when the form parameter has at least one value; otherwise the list is
        /// left unchanged.
        /// </summary>
        public override void Marshall(IKeyValuePairCollection theKeyValuePairs,
                                      IList theKeyValuePairList) {
            string param = "svform_" + Field.InternalName;

            // GetValues returns all posted values, one for each chosen option of a multiple
            // select.
            string[] idValues = theKeyValuePairs.GetValues(param);

            if (idValues != null && idValues.Length > 0) {
                StringWriter sWriter = new StringWriter();
                // Joins non-empty values with ";#". Example: "3;#Ann" and "7;#Bob" become
                // "3;#Ann;#7;#Bob", the same form GetMarkup splits when preselecting; a lone blank
                // option yields an empty string.
                for (int i = 0; i < idValues.Length;i++) {
                    if (idValues[i] != "") {
                        sWriter.Write(idValues[i]);
                        if (i < idValues.Length - 1) {
                            sWriter.Write(";#");
                        }
                    }
                }
                sWriter.Close();

                SVKeyValuePair kvp = new SVKeyValuePair(Field.InternalName,sWriter.ToString());
                theKeyValuePairList.Add(kvp);
            }
        }

        #region Member Variables
        /// <summary>
        /// Resource lookup used for the required-field message.
        /// </summary>
        private static ResourceManager rm =
                new ResourceManager(
                    "ZenteVex.ZenteVex",
                    Assembly.GetExecutingAssembly());

        /// <summary>
        /// Loggers named after this class; the second and third carry "Trace." and "Timer."
        /// prefixes.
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
