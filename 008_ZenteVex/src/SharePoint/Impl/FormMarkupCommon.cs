/*
 * Builds HTML for a SharePoint list item's fields. GetSharePointFieldForm turns fixed omissions,
 * caller-supplied excluded field names and optional managed attribute names into directives for a
 * SharePointFieldForm bound to the list's web URL and title. GetFieldMarkup logs its inputs when
 * debug is on, gets that form, renders the item's values through a
 * KeyValuePairCollectionSPListImpl wrapper and encloses the result in a table element.
 */
using System.Collections;
using System.Reflection;
using ZenteVex.Core;
using System.IO;
using System.Resources;
using SPListItem = Microsoft.SharePoint.SPListItem;
using SPList = Microsoft.SharePoint.SPList;
using SPWeb = Microsoft.SharePoint.SPWeb;
using ZenteVex.SVCore;

namespace ZenteVex.SharePoint.Impl
{
    public class FormMarkupCommon
    {
        #region protected ZenteVex: attribute

        private static SVLogger logger = SVLogManager.GetLogger(MethodInfo.GetCurrentMethod().DeclaringType.ToString());
        private static SVLogger trace_logger = SVLogManager.GetLogger("Trace." + MethodInfo.GetCurrentMethod().DeclaringType.ToString());
        private static SVLogger timer_logger = SVLogManager.GetLogger("Timer." + MethodInfo.GetCurrentMethod().DeclaringType.ToString());

        #endregion

        #region protected ZenteVex: method

        /// <summary>
        /// Passing null for the managed attributes makes every field that is not omitted default to
        /// ReadWrite.
        /// </summary>
        protected string GetFieldMarkup(SPList theList, SPListItem theListItem, ArrayList theExclusionFields)
        {
            return this.GetFieldMarkup(theList, theListItem, null, theExclusionFields);
        }

        protected SharePointFieldForm GetSharePointFieldForm(SPList theList, ArrayList theManagedAttributes, ArrayList theExclusionFields)
        {
            trace_logger.Entering();
            SPWeb web = theList.ParentWeb; 
            ArrayList directives = new ArrayList();
            // These three fields are omitted on every call, whatever the caller passes.
            directives.Add(new SharePointFieldFormDirective(SharePointFieldFormDirectiveType.Omit, "Last Submitter"));
            directives.Add(new SharePointFieldFormDirective(SharePointFieldFormDirectiveType.Omit, "TalberenArchivedHistory"));
            directives.Add(new SharePointFieldFormDirective(SharePointFieldFormDirectiveType.Omit, "IsOfflineHistoryReady"));

            // Without a managed list every field is editable. Once a list is given, even an empty
            // one, all other fields become read-only. Example: managed ["Status"] leaves Status
            // ReadWrite and Title ReadOnly.
            SharePointFieldFormDirectiveType defaultRule = (theManagedAttributes == null) ? SharePointFieldFormDirectiveType.ReadWrite : SharePointFieldFormDirectiveType.ReadOnly;
            if (theExclusionFields != null)
            {
                for (int i = 0; i < theExclusionFields.Count; ++i)
                {
                    // Each entry is cast to string, so any element that is not a string throws
                    // InvalidCastException.
                    directives.Add(new SharePointFieldFormDirective(SharePointFieldFormDirectiveType.Omit, (string)theExclusionFields[i]));
                }
            }

            if (theManagedAttributes != null)
            {
                for (int i = 0; i < theManagedAttributes.Count; ++i)
                {
                    // A name in both lists gets an Omit directive followed by a ReadWrite one, and
                    // SharePointFieldForm decides which applies.
                    directives.Add(new SharePointFieldFormDirective(SharePointFieldFormDirectiveType.ReadWrite, (string)theManagedAttributes[i]));
                }
            }

            // The untyped ArrayList is copied into a typed directive array. The config identifies
            // the list by its web URL and title, not by id.
            SharePointFieldFormConfig config = new SharePointFieldFormConfig(web.Url, theList.Title, defaultRule, (SharePointFieldFormDirective[])directives.ToArray(typeof(SharePointFieldFormDirective)));
            SharePointFieldForm form = new SharePointFieldForm(config);
            
            trace_logger.Exiting();
            return form;
        }

        protected string GetFieldMarkup(SPList theList, SPListItem theListItem, ArrayList theManagedAttributes, ArrayList theExclusionFields)
        {
            trace_logger.Entering();

            // The input lists are only walked and formatted when debug logging is enabled.
            if (logger.IsDebugEnabled)
            {
                if (theManagedAttributes != null)
                {
                    StringWriter managedAttributeWriter;
                    logger.Debug("Managed Attributes:");
                    managedAttributeWriter = new StringWriter();
                    for (int i = 0; i < theManagedAttributes.Count; ++i)
                    {
                        managedAttributeWriter.Write((string)theManagedAttributes[i]);
                        // Names are separated by two spaces, so ["A","B"] logs as "A  B  ".
                        managedAttributeWriter.Write("  ");
                    }
                    logger.Debug(managedAttributeWriter.ToString());
                }

                if (theExclusionFields != null)
                {
                    StringWriter exclusiveFieldWriter;
                    logger.Debug("Exclusion Fields:");
                    exclusiveFieldWriter = new StringWriter();
                    for (int i = 0; i < theExclusionFields.Count; ++i)
                    {
                        exclusiveFieldWriter.Write((string)theExclusionFields[i]);
                        exclusiveFieldWriter.Write("  ");
                    }
                    logger.Debug(exclusiveFieldWriter.ToString());
                }
            }
		    ResourceManager res_mgr = new ResourceManager("ZenteVex.ZenteVex", Assembly.GetExecutingAssembly());

            SPWeb web = theList.ParentWeb;

            SharePointFieldForm form = GetSharePointFieldForm(theList, theManagedAttributes, theExclusionFields);

            // The item is wrapped as a key/value collection, and the form renders markup from
            // those values under the directives built above.
            string returnedVal = form.GetMarkup(new KeyValuePairCollectionSPListImpl(theListItem, null));

            // The form's output is enclosed here, so callers receive a complete table element.
            string strMarkup = "<table>" + returnedVal + "</table>";

            if (logger.IsDebugEnabled)
            {
                logger.Debug("Returning field markup: {0}", strMarkup);
            }
            trace_logger.Exiting();
            return strMarkup;
        }

        #endregion
    }
}
