/*
 * Builds the form for one SharePoint list as a set of field elements, then passes markup,
 * validation and marshalling calls on to them. The SharePointFieldForm constructor opens the site
 * and web for the configured URL and resolves the list. It reads the ShowFieldDescriptions setting
 * and sorts the caller's directives by name. For each field that is not hidden, not from the base
 * type and not read-only, it asks SharePointFieldFormElementFactory for a read-write or read-only
 * element, or skips the field. The element array is fixed once construction ends, and GetMarkup,
 * Validate and Marshall walk it in the list's field order. SharePointFieldFormConfig carries the
 * URL, list name, default directive type and optional directives into that constructor.
 */
using System;
using System.IO;
using System.Collections;
using System.Resources;
using System.Reflection;
using System.Web;
using System.Web.UI;

using Microsoft.SharePoint;

using ZenteVex.Core;
using ZenteVex.SVCore;

namespace ZenteVex.SharePoint.Impl
{
    #region Internal Classes/Structures

    /// <summary>
    /// Orders directives by Name with String.CompareTo. The constructor sorts and binary-searches
    /// with this same comparer, and the search gives correct results only when both use the same
    /// ordering.
    /// </summary>
    internal class DirectiveComparer : IComparer
    {
        #region IComparer Members

        public int Compare(object x, object y)
        {
            SharePointFieldFormDirective xx = (SharePointFieldFormDirective)x;
            SharePointFieldFormDirective yy = (SharePointFieldFormDirective)y;

            // Both arguments must be SharePointFieldFormDirective or the casts throw
            // InvalidCastException, and a null Name on x throws NullReferenceException.
            return xx.Name.CompareTo(yy.Name);
        }

        #endregion
    }

    #endregion
    
    /// <summary>
    /// <para>
    /// Builds the form elements for the visible, editable fields of a SharePoint list.
    /// </para>
    /// </summary>
    /// <seealso cref="SharePointFieldFormElementFactory"/>
    /// <seealso cref="ISharePointFieldFormElement"/>
    public class SharePointFieldForm
    {
        #region Member variables

        private static SVLogger logger = SVLogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType.ToString());
        private static SVLogger trace_logger = SVLogManager.GetLogger("Trace." + MethodBase.GetCurrentMethod().DeclaringType.ToString());
        private static SVLogger timer_logger = SVLogManager.GetLogger("Timer." + MethodBase.GetCurrentMethod().DeclaringType.ToString());

        /// <summary>
        /// Elements in the order their fields appear in list.Fields, with omitted fields and failed
        /// elements left out.
        /// </summary>
        private ISharePointFieldFormElement[] formElements;
        /// <summary>
        /// When two elements share a Name, the later one overwrites the earlier entry.
        /// </summary>
        private Hashtable formElementHashtable = new Hashtable();  // Key: Field Name; Value: field object
        private Hashtable formElementInternalNameHashtable = new Hashtable();  // Key: Field Internal Name; Value: field object

        #endregion

        #region Initialization

        /// <summary>
        /// If the list cannot be resolved, the exception leaves the constructor and no form is
        /// built.
        /// </summary>
        public SharePointFieldForm(SharePointFieldFormConfig theConfig)
        {
            trace_logger.Entering();

            string url = theConfig.Url;
            string listName = theConfig.ListName;

            using (SiteWebPair pair = SVCoreUtility.GetSiteWebPair(url))
            {
                SPSite site = pair.Site;
                SPWeb web = pair.Web;

                ArrayList tempArrayList = new ArrayList();

                SPList list = null;
                // A list name containing "/" is reduced to the text after the last slash and tried
                // as a title, so "Lists/Tasks" looks up "Tasks". If that lookup throws, the
                // unmodified configured name is passed to web.GetList instead.
                if (listName.IndexOf("/") != -1)
                {
                    listName = listName.Substring(listName.LastIndexOf("/") + 1);
                    try
                    {
                        list = web.Lists[listName];
                    }
                    catch (Exception ex)
                    {
                        logger.Warn("Exception thrown (continuing, treating as Omit): {0}", ex.ToString());
                        list = web.GetList(theConfig.ListName);
                    }
                }
                else
                {
                    // A plain name is looked up by title only, and a failure here is not caught.
                    list = web.Lists[listName];
                }
                // Configuration is resolved per site and web, and the value is then looked up with
                // the list's ID as well, falling back to "false".
                IConfigurationFactory configFactory = (IConfigurationFactory)InstanceFactory.GetInstance().GetClassInstance(typeof(IConfigurationFactory));
                SVConfigurationContext theContext = new SVConfigurationContext(site.ID, web.ID);
                IConfiguration theConfiguration = configFactory.GetConfiguration(theContext);

                // When this is true, each field's non-empty description becomes the auxiliary text
                // passed to read-write elements.
                bool displayDesc = SVUtility.IsAffirmative(theConfiguration.GetValue("ShowFieldDescriptions", "false", site.ID, web.ID, list.ID));

                // Sort the directives passed in.

                SharePointFieldFormDirective[] directives = null;
                DirectiveComparer comparer = new DirectiveComparer();

                if (theConfig.Directives != null)
                {
                    // The directives are copied before sorting so the caller's array keeps its
                    // order. Only references are copied, so the directive objects are shared.
                    directives = new SharePointFieldFormDirective[theConfig.Directives.Length];
                    Array.Copy(theConfig.Directives, directives, directives.Length);
                    Array.Sort(directives, comparer);
                }
                else
                {
                    // With an empty array every binary search misses, and each field takes the
                    // default directive type.
                    directives = new SharePointFieldFormDirective[0];
                }

                //iterate over a collection of fields
                foreach (SPField field in list.Fields)
                {
                    if (logger.IsDebugEnabled)
                        logger.Debug("Working on field '{0}'.", field.Title);

                    // Stays "" when descriptions are off or the field's description is null or
                    // empty.
                    string auxiliary = "";
                    if (displayDesc)
                    {
                        if (field.Description != null)
                        {
                            if (!field.Description.Length.Equals(0))
                            {
                                auxiliary = field.Description;
                            }
                        }
                    }

                    SharePointFieldFormDirectiveType theType = theConfig.DefaultDirectiveType;

                    // Only fields passing all three tests can produce an element. Any other field
                    // is skipped whatever its directive says.
                    if (field.Hidden == false && field.FromBaseType == false && field.ReadOnlyField == false)
                    {
                        //only these fields will show up

                        // See if there is a directive on the field.

                        SharePointFieldFormDirective theCurrentDirective = null;

                        // The probe's ReadOnly type is irrelevant because the comparer reads only
                        // Name. Matching is on the field's display Title, not its internal name.
                        // If two directives share a name, either one may be found.
                        int index = Array.BinarySearch(directives, new SharePointFieldFormDirective(
                            SharePointFieldFormDirectiveType.ReadOnly, field.Title), comparer);

                        // BinarySearch returns a negative number when no directive has this name,
                        // so the default type stands.
                        if( index >= 0 && index < directives.Length )
                        {
                            theCurrentDirective = directives[index];
                        }

                        if (theCurrentDirective != null)
                        {
                            theType = theCurrentDirective.Type;
                        }

                        // Any exception while creating an element, such as the factory throwing
                        // for an unsupported field type, is logged and the field is left out as if
                        // omitted.
                        try
                        {
                            switch (theType)
                            {
                                case SharePointFieldFormDirectiveType.ReadWrite:

                                    // Only read-write elements receive the description text;
                                    // read-only elements are built from the field alone.
                                    ISharePointFieldFormElement elemReadWrite = SharePointFieldFormElementFactory.GetFormField(field, auxiliary);
                                    if (elemReadWrite != null) // Address issue with classes not doing this test properly themselves
                                        tempArrayList.Add(elemReadWrite);
                                    break;

                                case SharePointFieldFormDirectiveType.ReadOnly:

                                    ISharePointFieldFormElement elemReadOnly = SharePointFieldFormElementFactory.GetReadOnlyFormField(field);
                                    if (elemReadOnly != null) // Address issue with classes not doing this test properly themselves
                                        tempArrayList.Add(elemReadOnly);
                                    break;

                                case SharePointFieldFormDirectiveType.Omit:
                                    break;
                            }
                        }
                        catch (Exception ex)
                        {
                            logger.Warn("Exception thrown (continuing, treating as Omit): {0}", ex.ToString());
                        }
                    } //end if visible and editable
                } //end foreach SPField

                // Each element is added to both hashtables under its Name and its InternalName.
                formElements = (ISharePointFieldFormElement[])tempArrayList.ToArray(typeof(ISharePointFieldFormElement));
                for (int i = 0; i < formElements.Length; i++)
                {
                    formElementHashtable[formElements[i].Name] = formElements[i];
                    formElementInternalNameHashtable[formElements[i].InternalName] = formElements[i];
                }
            } //end using SiteWebPair

            trace_logger.Exiting();
        }

        #endregion

        /// <summary>
        /// Concatenates every element's markup in field order, giving each the same submitted pairs
        /// so it can show posted values again. Returns "" when there are no elements.
        /// </summary>
        public string GetMarkup(IKeyValuePairCollection theKeyValuePairs)
        {
            trace_logger.Entering();

            string markup = "";

            if (formElements != null)
            {
                StringWriter sw = new StringWriter();

                for (int i = 0; i < formElements.Length; i++)
                {
                    ISharePointFieldFormElement formElement = formElements[i];
                    sw.Write(formElement.GetMarkup(theKeyValuePairs));
                }
                sw.Close();
                markup = sw.ToString();
            }

            if (logger.IsDebugEnabled)
                logger.Debug("Return: {0}", markup);

            trace_logger.Exiting();

            return markup;
        }

        /// <summary>
        /// Each element renders with no submitted values, so elements fall back to their own
        /// defaults.
        /// </summary>
        public string GetMarkup()
        {
            trace_logger.Entering();

            string markup = "";

            if (formElements != null)
            {
                StringWriter sw = new StringWriter();

                for (int i = 0; i < formElements.Length; i++)
                {
                    ISharePointFieldFormElement formElement = formElements[i];
                    sw.Write(formElement.GetMarkup());
                }
                sw.Close();
                markup = sw.ToString();
            }

            if (logger.IsDebugEnabled)
                logger.Debug("Return: {0}", markup);

            trace_logger.Exiting();

            return markup;
        }

        /// <summary>
        /// Every element is checked with no early exit. Each non-empty message goes on its own
        /// line, and an empty result means the form is valid. Elements may return null or "" for no
        /// error.
        /// </summary>
        public string Validate(IKeyValuePairCollection theKeyValuePairs)
        {
            trace_logger.Entering();

            StringWriter sw = new StringWriter();

            for (int i = 0; i < formElements.Length; i++)
            {
                string error = formElements[i].Validate(theKeyValuePairs);
                if (error != null && error.Length > 0)
                {
                    sw.WriteLine(error);
                }
            }

            sw.Close();
            string theErrors = sw.ToString();

            if (logger.IsDebugEnabled)
                logger.Debug("Return: {0}", theErrors);

            trace_logger.Exiting();

            return theErrors;
        }

        /// <summary>
        /// <para>Each field implementation contributes zero or more key-value pairs to a list.</para>
        /// </summary>
        /// <param name="theKeyValuePairs"></param>
        /// <param name="theKeyValuePairList"></param>
        public void Marshall(IKeyValuePairCollection theKeyValuePairs, IList theKeyValuePairList)
        {
            trace_logger.Entering();

            if (logger.IsDebugEnabled)
                logger.Debug("Key Value Pairs: {0}", LogUtility.GetString(theKeyValuePairs));

            // Elements append to the caller's list in field order, each adding zero or more pairs.
            for (int i = 0; i < formElements.Length; i++)
            {
                formElements[i].Marshall(theKeyValuePairs, theKeyValuePairList);
            }

            trace_logger.Exiting();
        }
    }
    #region SharePoint Form Listing Configuration

    /// <summary>
    /// <para>
    /// This class provides a mechanism to specify configuration
    /// parameters related to SharePoint forms.
    /// </para>
    /// </summary>
    /// <seealso cref="SharePointFieldForm"/> 
    public class SharePointFieldFormConfig
    {
        string url;
        string listName;
        /// <summary>
        /// May be null, which SharePointFieldForm treats as no directives.
        /// </summary>
        SharePointFieldFormDirective[] directives;
        /// <summary>
        /// Type applied to every eligible field that has no directive of its own.
        /// </summary>
        SharePointFieldFormDirectiveType defaultDirectiveType;

        /// <summary>
        /// Defaults the columns to be displayed to ReadWrite.
        /// No field directives are set.
        /// </summary>
        /// <param name="theUrl"></param>
        /// <param name="theListName"></param>
        public SharePointFieldFormConfig(string theUrl, string theListName)
        {
            url = theUrl;
            listName = theListName;
            defaultDirectiveType = SharePointFieldFormDirectiveType.ReadWrite;
            directives = null;
        }

        /// <summary>
        /// Defaults the columns to be displayed to ReadWrite.
        /// </summary>
        /// <param name="theUrl"></param>
        /// <param name="theListName"></param>
        /// <param name="theDirectives"></param>
        public SharePointFieldFormConfig(string theUrl, string theListName, SharePointFieldFormDirective[] theDirectives)
        {
            url = theUrl;
            listName = theListName;
            defaultDirectiveType = SharePointFieldFormDirectiveType.ReadWrite;
            directives = theDirectives;
        }

        /// <summary>
        /// With Omit as the default type, only fields named by a directive appear. For example,
        /// directives for "Title" (ReadWrite) and "Status" (ReadOnly) would yield just those two
        /// elements.
        /// </summary>
        public SharePointFieldFormConfig(string theUrl, string theListName, SharePointFieldFormDirectiveType theDefaultType, SharePointFieldFormDirective[] theDirectives)
        {
            url = theUrl;
            listName = theListName;
            defaultDirectiveType = theDefaultType;
            directives = theDirectives;
        }

        public string Url
        {
            get
            {
                return url;
            }
        }

        public string ListName
        {
            get
            {
                return listName;
            }
        }

        public SharePointFieldFormDirectiveType DefaultDirectiveType
        {
            get
            {
                return defaultDirectiveType;
            }
        }

        public SharePointFieldFormDirective[] Directives
        {
            get
            {
                return directives;
            }
        }
    }

    #endregion
}
