using System;
using System.Reflection;
using System.Resources;

using Microsoft.SharePoint;

using ZenteVex.SVCore;


namespace ZenteVex.SharePoint.Impl
{
    /// <summary>
    /// <para>
    /// A factory class that produces sub-classes of
    /// <see cref="ISharePointFieldFormElement"/>. The factory
    /// creates the sub-class based on the type of the
    /// SPField that is passed in, e.g.
    /// a text element for a field of Text type.
    /// </para>
    /// </summary>
    /// <seealso cref="ISharePointFieldFormElement"/>
    public class SharePointFieldFormElementFactory
    {
        private static SVLogger logger = SVLogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType.ToString());
        private static SVLogger trace_logger = SVLogManager.GetLogger("Trace." + MethodBase.GetCurrentMethod().DeclaringType.ToString());
        private static SVLogger timer_logger = SVLogManager.GetLogger("Timer." + MethodBase.GetCurrentMethod().DeclaringType.ToString());
        private static ResourceManager rm = new ResourceManager("ZenteVex.ZenteVex", Assembly.GetExecutingAssembly());

        /// <summary>
        /// Factory method to return a read-only field element for the given field.
        /// </summary>
        /// <param name="theField">SPField</param>
        /// <returns>ISharePointFieldFormElement</returns>
        /// <seealso cref="ISharePointFieldFormElement"/>
        /// <seealso cref="SPField"/>
        public static ISharePointFieldFormElement GetReadOnlyFormField(SPField theField)
        {
            trace_logger.Entering();

            ISharePointFieldFormElement element = new SharePointFieldFormElementReadOnlyImpl(theField);

            trace_logger.Exiting();

            return element;
        }

        /// <summary>
        /// Factory method to return the appropriate field element for the given
        /// field type.
        /// </summary>
        /// <param name="theField">SPField</param>
        /// <param name="theAuxiliary">text placed underneath the field to guide the user's input</param>
        /// <returns>ISharePointFieldFormElement</returns>
        /// <seealso cref="ISharePointFieldFormElement"/>
        /// <seealso cref="SPField"/>
        public static ISharePointFieldFormElement GetFormField(SPField theField, string theAuxiliary)
        {
            trace_logger.Entering();

            ISharePointFieldFormElement element = null;

            string type = theField.TypeAsString;

            if (logger.IsDebugEnabled)
            {
                logger.Debug("Field Name: {0}", theField.Title);
                logger.Debug("Field Internal Name: {0}", theField.InternalName);
                logger.Debug("Field Type: {0}", type);
            }

            switch (type)
            {
                case "Text":
                    element = new SharePointFieldFormElementTextImpl(theField, theAuxiliary);
                    break;

                case "Currency":
                case "Number":
                    element = new SharePointFieldFormElementNumberImpl(theField, theAuxiliary);
                    break;

                case "Note":
                    element = new SharePointFieldFormElementNoteImpl(theField, theAuxiliary);
                    break;

                case "Choice":
                    element = new SharePointFieldFormElementChoiceImpl(theField, theAuxiliary);
                    break;

                case "MultiChoice":
                    element = new SharePointFieldFormElementMultiChoiceImpl(theField, theAuxiliary);
                    break;

                case "DateTime":
                    element = new SharePointFieldFormElementDateTimeImpl(theField, theAuxiliary);
                    break;


                case "Lookup":
                    element = new SharePointFieldFormElementLookupImpl(theField, theAuxiliary);
                    break;

                case "LookupMulti":
                    element = new SharePointFieldFormElementLookupMultiImpl(theField, theAuxiliary);
                    break;

                case "Boolean":
                    element = new SharePointFieldFormElementBooleanImpl(theField, theAuxiliary);
                    break;

                case "User":
                case "UserMulti":
                    element = new SharePointFieldFormElementUserImpl(theField, theAuxiliary);
                    break;

                case "URL":
                    element = new SharePointFieldFormElementUrlImpl(theField, theAuxiliary);
                    break;

                case "Guid":
                    element = new SharePointFieldFormElementGuidlImpl(theField, theAuxiliary);
                    break;

                // Any other type, including custom field types, throws. SharePointFieldForm
                // catches this and leaves the field off the form, so unsupported fields disappear
                // silently apart from a warning in the log.
                default:
                    string err = String.Format(
                        rm.GetString("SharePoint.Impl.SharePointFieldFormElementFactory.TypeUnsupported"),
                        type);

                    throw new Exception(err);
            }

            if (logger.IsDebugEnabled)
                logger.Debug("Return field: {0}", element);

            trace_logger.Exiting();

            // Every listed case assigns an element, so the result is never null here. Callers
            // still null-check it.
            return element;
        }
    }
}
