/*
 * Holds the solution's shared constants: fixed GUIDs, three static FormViewIndexer objects built
 * from those GUIDs with names and descriptions from resources, a default deployment profile GUID,
 * file extensions and subdirectory names.
 */
using Talberen.Solution.Properties;    
using System;

namespace Talberen.Solution
{
    public class SolutionConstants
    {
        #region Solution Constants

        #region Miscellaneous Solution Constants
        /// <summary>
        /// With no explicit values, Small, Medium and Large take 0, 1 and 2.
        /// </summary>
        public enum FormFactor{Small, Medium, Large};
        #endregion

        #region Miscellaneous FormViewIndexer Constants
        public static Guid FORM_VIEW_INDEXER_LOCALE_GUID = new Guid("b400006c-d132-4d07-96f1-8edb9bba5b1a");
        public static Guid FORM_VIEW_INDEXER_FORM_FACTOR_GUID = new Guid("ef305279-8f6c-4fe7-a448-181c8fad45ba");
        public static Guid FORM_VIEW_INDEXER_SHAREPOINT_GROUP_GUID = new Guid("daa7892b-e232-4c7e-a876-5137beded6ba");

        /// <summary>
        /// Static fields initialize in textual order, so the GUID fields above must stay before
        /// these; moved below, the indexers would get Guid.Empty.
        /// </summary>
        public static FormViewIndexer FORM_VIEW_INDEXER_LOCALE = new FormViewIndexer(FORM_VIEW_INDEXER_LOCALE_GUID, Resources.FormViewIndexerLocaleName, Resources.FormViewIndexerLocaleDescription);
        public static FormViewIndexer FORM_VIEW_INDEXER_FORM_FACTOR = new FormViewIndexer(FORM_VIEW_INDEXER_FORM_FACTOR_GUID, Resources.FormViewIndexerFormFactorName, Resources.FormViewIndexerFormFactorDescription);
        public static FormViewIndexer FORM_VIEW_INDEXER_SHAREPOINT_GROUP = new FormViewIndexer(FORM_VIEW_INDEXER_SHAREPOINT_GROUP_GUID, Resources.FormViewIndexerSharePointGroupName, Resources.FormViewIndexerSharePointGroupDescription);
        #endregion

        #region Deployment Profile Constants
        public static Guid DEFAULT_DEPLOYMENT_PROFILE_GUID = new Guid("2311e4fe-e291-4d51-9353-59ccf87ed350");
        #endregion

        #region Solution Constants
        public const string DEFAULT_VIEW_XSL = "view1.xsl";
        /// <summary>
        /// The extensions carry the leading dot, so "name" + SOLUTION_EXTENSION gives "name.wssln".
        /// </summary>
        public const string SOLUTION_EXTENSION = ".wssln";
        public const string INFOPATH_EXTENSION = ".xsn";
        public const string INFOPATHVIEW_EXTENSION = ".xsl";
        /// <summary>
        /// These are relative names; SolutionFactory combines the same literals "transaction",
        /// "query" and "wsdl" with the temp directory.
        /// </summary>
        public const string FORM_DIRECTORY = "form";
        public const string WORKFLOW_DIRECTORY = "workflow";
        public const string TRANSACTION_DIRECTORY = "transaction";
        public const string QUERY_DIRECTORY = "query";
        public const string WSDL_Directory = "wsdl";
        #endregion

        #region Miscellaneous Constants
        public static string VIEW_HEADER_CONTROL_CLSID = "clsid:b2f90dda-f8b7-4cb1-8b37-84bcc121b79b";
        #endregion

        #endregion
    }
}
