/*
 * Loads InfoPath form templates (.xsn files) from a SharePoint forms library, caches them on local
 * disk and turns them into form objects. The GetForm overloads all end in one of two working
 * methods: one finds the form by file name in a configured site, the other by the site, web, item
 * and version in a FormIdentifier. Each of the two resolves the SharePoint file and computes a
 * per-identifier cache directory, then takes a system-wide named mutex for that identifier while
 * it refreshes the cached copy. Under that lock it runs the injected IFormProcessor, reads field
 * definitions from manifest.xsf, attaches process definitions and builds a FormDefaultImpl.
 * FormComparer orders the listing that GetForms produces, and the factory hands out a new source
 * for each site string it is given.
 */
using System;
using System.IO;
using System.Text;
using System.Xml;
using System.Data;
using System.Data.SqlClient;
using System.Drawing;

using System.Collections;
using System.Reflection;
using System.Resources;
using System.Security.AccessControl;
using System.Security.Permissions;
using System.Threading;

using Microsoft.SharePoint;
using Microsoft.SharePoint.Administration;

using Microsoft.Win32;

using System.Runtime.InteropServices;

using StructureMap;

using ZenteVex.Core;
using ZenteVex.SVCore;
using ZenteVex.SharePoint.Impl;
using ZenteVex.WorkFlow;

using Talberen.Solution;

namespace ZenteVex.Form
{
    /// <summary>
    /// An implementor of the IFormProcessor interface for processing InfoPath
    /// forms.
    /// </summary>
	public partial class FormProcessorInfoPathImpl: IFormProcessor
    {
        #region Locals

        // The logger for the class.
        private static SVLogger logger = SVLogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType.ToString());

        // The trace logger for the class.
        private static SVLogger trace_logger = SVLogManager.GetLogger
            ("Trace." + MethodBase.GetCurrentMethod().DeclaringType.ToString());

        // The timer logger for the class.
        private static SVLogger timer_logger = SVLogManager.GetLogger
            ("Timer." + MethodBase.GetCurrentMethod().DeclaringType.ToString());

        /// <summary>
        /// The localised error messages for both classes come from the ZenteVex.ZenteVex resources
        /// in this assembly.
        /// </summary>
        private static ResourceManager rm =
            new ResourceManager("ZenteVex.ZenteVex", Assembly.GetExecutingAssembly());

        private Hashtable formFieldHash = new Hashtable();
        private ArrayList cabinetFileList = new ArrayList();

        private static object formLock = new object();

        /// <summary>
        /// Walks upward from the given node, never testing the node itself, and returns the name
        /// attribute of the nearest ancestor whose qualified name is exactly "xsd:element". The
        /// match depends on the prefix, so a schema using another prefix such as "xs:" never
        /// matches. If the walk reaches the document node or a detached root first, the method
        /// returns null. A null argument throws on the first ParentNode access. Example: for an
        /// xsd:complexType nested in &lt;xsd:element name="Field1"&gt;, the result is "Field1".
        /// </summary>
        private string locateParentElementNodeName(XmlNode node)
        {
            while (node.ParentNode != null)
            {
                node = node.ParentNode;
                // Reaching the document node means no enclosing element declaration exists, so the
                // loop stops and falls through to return null.
                if (node.NodeType == XmlNodeType.Document)
                {
                    break;
                }
                else if ((node.NodeType == XmlNodeType.Element) && (node.Name.Equals("xsd:element")))
                {
                    // The cast is valid because NodeType was just checked. XmlElement.GetAttribute
                    // returns an empty string, not null, when the declaration has no name
                    // attribute.
                    return ((XmlElement) node).GetAttribute("name");
                }
            }
            return null;
        }

        #endregion
    }

    /// <summary>
    /// The return object from processing a form.
    /// </summary>
	public class FormProcessorProcessReturn
    {
        #region Externally Available Methods

        /// <summary>
        /// Creates an object encapsulating the results of processing a
        /// form.
        /// </summary>
        /// <param name="theTemplate">The template.</param>
        /// <param name="theSampleData">The sample data.</param>
        /// <param name="theDefaultViewname">The default view name.</param>
        /// <param name="theFormViewCollection">The FormViewCollection object.</param>
        /// <param name="theFormDataObjects">The FormDataObjectCollection object.</param>
        public FormProcessorProcessReturn
            (string theTemplate,
             string theSampleData,
             string theDefaultViewname,
             FormViewCollection theFormViewCollection,
             FormDataObjectCollection theFormDataObjects)
        {
            // Only references are stored, with no null checks. Later changes made through the
            // collections are seen by every holder of this object.
            template = theTemplate;
            sampleData = theSampleData;
            defaultViewname = theDefaultViewname;
            formViewCollection = theFormViewCollection;

            formDataObjects = theFormDataObjects;
        }

        #endregion

        #region Externally Accessible Fields/Properties

        /// <summary>
        /// The template.
        /// </summary>
		public string Template
        {
			get
			{
                return template;
			}
        }

        /// <summary>
        /// The sample data.
        /// </summary>
		public string SampleData
        {
			get
			{
                return sampleData;
			}
        }

        /// <summary>
        /// The default view name.
        /// </summary>
		public string DefaultViewname
		{
			get
			{
                return defaultViewname;
			}
		}

        /// <summary>
        /// The FormViewCollection object.
        /// </summary>
        public FormViewCollection FormViews
		{
			get
			{
                return formViewCollection;
			}
        }

        /// <summary>
        /// The FormDataObjectCollection object.
        /// </summary>
		public FormDataObjectCollection FormDataObjects
        {
			get
			{
                return formDataObjects;
			}
        }

        #endregion

        #region Locals

        /// <summary>
        /// These fields are set only in the constructor and exposed through getter-only properties,
        /// so the returned values cannot be reassigned after construction.
        /// </summary>
        private string template;
        private string sampleData;
        private string defaultViewname;
        private FormViewCollection formViewCollection;

        private FormDataObjectCollection formDataObjects;

        #endregion
    }
    
    /// <summary>
    /// A comparer to sort versions of forms.
    /// </summary>
    class FormComparer: IComparer
    {
        /// <summary>
        /// Compares two forms.
        /// </summary>
        /// <param name="x">A form.</param>
        /// <param name="y">A form.</param>
        /// <returns>
        /// -1 if x has the lower sort order, 1 if it has the higher one; otherwise
        /// the case-insensitive comparison of the names.
        /// </returns>
        public int Compare(Object x, Object y)
        {
			// Orders by ascending SortOrder and breaks ties by lower-cased Name. Example: (1,
			// "Zeta") comes before (2, "Alpha"), and (0, "alpha") comes before (0, "Beta") because
			// "alpha" < "beta". The casts throw InvalidCastException for items that are not
			// FormInfo, and a null Name throws when the sort order is tied.
			int theReturn;
            FormInfo form1 = (FormInfo) x;
            FormInfo form2 = (FormInfo) y;

			if (form1.SortOrder < form2.SortOrder)
			{
				theReturn = -1;
			}
			else if (form1.SortOrder > form2.SortOrder)
			{
				theReturn = 1;
			}
			else
			{
				// ToLower and CompareTo both use the current culture, so the order of names that
				// differ only in case, or that use non-ASCII letters, can vary with the thread
				// culture.
				theReturn = form1.Name.ToLower().CompareTo(form2.Name.ToLower());
			}

			return theReturn;
        }
    }

    /// <summary>
    /// An implementor of the IFormSource interface that works with forms located
    /// in a document library.
    /// </summary>
	public class FormSourceDocumentLibraryImpl: IFormSource
	{
        #region Locals

        // The logger for the class.
        private static SVLogger logger = SVLogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType.ToString());

        // The trace logger for the class.
        private static SVLogger trace_logger = SVLogManager.GetLogger
            ("Trace." + MethodBase.GetCurrentMethod().DeclaringType.ToString());

        // The timer logger for the class.
        private static SVLogger timer_logger = SVLogManager.GetLogger
            ("Timer." + MethodBase.GetCurrentMethod().DeclaringType.ToString());

        /// <summary>
        /// Supplies the localized texts for the MissingForm, InconsistentVersion and
        /// NoProcessDefinitions errors that this class throws.
        /// </summary>
        private static ResourceManager rm =
            new ResourceManager("ZenteVex.ZenteVex", Assembly.GetExecutingAssembly());

        /// <summary>
        /// The site reference that GetForms and the name-based GetForm pass to GetSiteWebPair. The
        /// identifier-based overloads ignore it and take the site and web GUIDs from the
        /// FormIdentifier.
        /// </summary>
        private string referencedSite;

        #endregion

        #region Externally Available Methods

        /// <summary>
        /// Constructs an object that obtains forms from a document library located
        /// in the site.
        /// </summary>
        /// <param name="theReferencedSite">The site referenced for the configuration.</param>
		public FormSourceDocumentLibraryImpl(string theReferencedSite)
		{
            // The site string is stored without checks. GetForms returns an empty list when it is
            // null or empty, but the name-based GetForm passes it on to GetSiteWebPair unchanged.
            trace_logger.Entering();

            referencedSite = theReferencedSite;

            trace_logger.Exiting();
        }

        #endregion

        #region FormSource Methods

        /// <summary>
        /// Gets a Mutex for a form.
        /// </summary>
        /// <param name="theFormId">The form identifier.</param>
        /// <returns>
        /// A Mutex object.
        /// </returns>
        private Mutex GetLockObject(FormIdentifier theFormId)
        {
            // Creates or opens a named mutex whose name is the identifier's string form. Every
            // caller that resolves to the same site, web, item and version therefore shares one
            // lock, across threads and processes. The mutex is not initially owned, so callers
            // must WaitOne before touching the cache directory, then ReleaseMutex and Close it.
            trace_logger.Entering();

			if(logger.IsDebugEnabled)
			{
				logger.Debug("Form ID: {0}", theFormId.ToString());
			}

            Mutex theReturn = null;

            // Runs elevated, so the mutex is created or opened under the elevated identity rather
            // than the current user's.
            SVCoreUtility.RunWithElevatedPrivileges(delegate()
            {
                logger.Info("About to create a MutexSecurity object.");

                MutexSecurity theMutexSecurity = new MutexSecurity();

                logger.Info("Created a MutexSecurity object.");

                logger.Info("About to create a MutexAccessRule object.");

                // Grants full control to the Authenticated Users well-known SID, so a process
                // running under any authenticated account can open and wait on the same named
                // mutex.
                MutexAccessRule theMutexAccessRule =
                    new MutexAccessRule
                    (new System.Security.Principal.SecurityIdentifier
                     (System.Security.Principal.WellKnownSidType.AuthenticatedUserSid, null),
                     MutexRights.FullControl, AccessControlType.Allow);

                logger.Info("Created a MutexAccessRule object.");

                logger.Info("About to add the rule.");

                theMutexSecurity.AddAccessRule(theMutexAccessRule);

                logger.Info("Added the rule.");

                logger.Info("About to create a new Mutex.");

                bool temp;

                // Passing false for initial ownership means a newly created mutex is free until
                // the caller's WaitOne.
                theReturn = new Mutex(false, theFormId.ToString(),
                    out temp, theMutexSecurity);

                logger.Info("Created a new Mutex.");
            });


            trace_logger.Exiting();

            return theReturn;
        }

        /// <summary>
        /// Gets the forms.
        /// </summary>
        /// <returns>
        /// An IList of FormInfo objects.
        /// </returns>
		public IList GetForms()
		{
            // Lists every file directly in the forms library folder of the referenced site as a
            // FormInfo. Each entry has version 0 in its identifier and no field definitions. The
            // result is sorted by FormComparer, and it is empty when no site reference was
            // configured.
            trace_logger.Entering();

            ArrayList theReturn = new ArrayList();

            SVCoreUtility.RunWithElevatedPrivileges(delegate()
            {
                // With a null or empty site reference the delegate does nothing, and the method
                // returns an empty, sorted list.
                if (referencedSite != null && referencedSite.Length > 0)
                {
                    using (SiteWebPair theSiteWebPair = SVCoreUtility.GetSiteWebPair(referencedSite))
                    {
                        SPSite theSite = theSiteWebPair.Site;
                        SPWeb theWeb = theSiteWebPair.Web;

                        // GetFolder addresses the library by its folder name, and SPFolder.Files
                        // covers only that folder's own files, not subfolders.
                        SPFolder formsLibrary = theWeb.GetFolder(SVConstants.FORMSLIBRARY_NAME);

                        SPFileCollection theFiles = formsLibrary.Files;

                        foreach (SPFile theFile in theFiles)
                        {
                            SPListItem theFormItem = theFile.Item;

                            // These defaults survive when a column is missing, holds null or holds
                            // another type: the cast or lookup throws, and the empty catch keeps
                            // the default.
                            bool active = true;
                            int sortOrder = 0;

                            try
                            {
                                active = (bool) theFormItem["SVActive"];
                            }
                            catch (Exception) { }

                            try
                            {
                                // SharePoint number columns come back as double, so the value is
                                // unboxed as double and then truncated. For example, 3.7 becomes
                                // sort order 3.
                                sortOrder = (int) (double) theFormItem["SVSortOrder"];

                            }
                            catch (Exception) { }

                            // Version 0 in the identifier is what the identifier-based GetForm
                            // treats as "use the file's current version".
                            int version = 0;

                            string theName = theFormItem[SVConstants.SPFIELD_FILENAME].ToString();

                            // Strips only the last extension, so "Expense.Report.xsn" becomes
                            // "Expense.Report". A name without a dot is kept whole.
                            int pos = theName.LastIndexOf(".");

                            if (pos != -1)
                            {
                                theName = theName.Substring(0, pos);
                            }

                            // Field definitions are left empty here, because only GetForm reads
                            // them from the template's manifest.
                            FormElementInfo[] fieldInfos = new FormElementInfo[0];

                            FormIdentifier formIdentifier = new FormIdentifier(
                                theSite.ID.ToString(), theWeb.ID.ToString(),
                                theFormItem.ID.ToString(), version.ToString());

                            // The stripped file name is passed for both name parameters, together
                            // with the file's current UIVersion.
                            theReturn.Add(new FormInfo(formIdentifier, theName, theName,
                                fieldInfos, theFile.UIVersion, sortOrder, active));

                        }
                    }
                }
            });

            // Sorting happens after the elevated block, so it applies to the complete list.
            theReturn.Sort(new FormComparer());

            trace_logger.Exiting();

			return theReturn;
        }

        /// <summary>
        /// Gets a form given the configuration context.
        /// </summary>
        /// <param name="theConfigurationContext">The configuration context.</param>
        /// <param name="theName">The name of the form page.</param>
        /// <returns>
        /// An IForm object.
        /// </returns>
        /// <exception cref="System.Exception">
        /// If there is no configuration or InfoPath session.
        /// </exception>
		public IForm GetForm (SVConfigurationContext theConfigurationContext, String theName)
		{
            // Finds "<name>.xsn" in the root folder of the forms library of the referenced site
            // and keys the form by the file's current UIVersion. It then follows the same lock,
            // extract, process and manifest steps as the identifier-based method. Here a form
            // without process definitions is always rejected.
            trace_logger.Entering();

            DateTime timerNow = DateTime.Now;

			if(logger.IsDebugEnabled)
			{
				logger.Debug("Configuration Context: {0}", theConfigurationContext);
				logger.Debug("Form Name: {0}", theName);
			}

			IForm theReturn = null;

			// The configuration is resolved before elevation, so it is built with the caller's own
			// context.
			IConfigurationFactory theConfigurationFactory =
				(IConfigurationFactory) InstanceFactory.GetInstance().GetClassInstance(typeof(IConfigurationFactory));

			IConfiguration theConfiguration = theConfigurationFactory.GetConfiguration(theConfigurationContext);

            string theFilename = "";

            SVCoreUtility.RunWithElevatedPrivileges(delegate()
            {
                using (SiteWebPair theSiteWebPair = SVCoreUtility.GetSiteWebPair(referencedSite))
                {
                    SPSite theSite = theSiteWebPair.Site;
                    SPWeb theWeb = theSiteWebPair.Web;

                    // Asks the lists collection to load each list's root folder, which the
                    // RootFolder lookup below relies on.
                    theWeb.Lists.IncludeRootFolder = true;

                    SPDocumentLibrary formsLibrary = (SPDocumentLibrary) theWeb.Lists[SVConstants.FORMSLIBRARY_NAME];

                    SPFile formFile = formsLibrary.RootFolder.Files[theName + ".xsn"];

                    // A missing template ends the call with the localized MissingForm message,
                    // formatted with the requested name.
                    if(formFile == null)
                    {
                        String message = String.Format(rm.GetString(
                            "Form.FormSourceDocumentLibrary.MissingForm"), theName);

                        throw new Exception(message);
                    }

                    SPListItem theFormItem = formFile.Item;

                    int theFileVersion = formFile.UIVersion;

                    // The identifier carries the current UI version, so the cache-directory
                    // helpers and the mutex name both depend on it.
                    FormIdentifier theFormId = new FormIdentifier(
                        theSite.ID.ToString(), theWeb.ID.ToString(),
                        theFormItem.ID.ToString(), theFileVersion.ToString());

                    // The cache directory is joined to file names by plain concatenation, so the
                    // helper's result must end with a path separator. Otherwise "...\abc" +
                    // "Form.xsn" would give "...\abcForm.xsn".
                    string theFileDirectoryName = FormUtility.GetFormCacheDirectory(theConfiguration, theFormId, theConfigurationContext.svDT.RegionalSettings);
                    string thePublicTempPath = FormUtility.GetFormPublicTempDirectory(theConfiguration, theFormId);
                    string[] thePublicTempDirectoryExt = FormUtility.GetFormPublicTempDirectoryExtended(theConfiguration, theFormId);
                    string thePublicTempDirectoryUrl = FormUtility.GetTempDirectoryServerRelativeUrl(theConfiguration, theFormId);

                    if(logger.IsDebugEnabled)
                    {
                        logger.Debug("List Item XML: {0}", theFormItem.Xml);
                    }

                    string theReferenceFilename = theFormItem[SVConstants.SPFIELD_FILENAME].ToString();

                    theFilename = theFileDirectoryName + theReferenceFilename;

                    string theFormName = theReferenceFilename;

                    // The form name without its extension is the key used to look up process
                    // definitions and the name given to the built form.
                    int index = theFormName.LastIndexOf(".");

                    if(index != -1)
                    {
                        theFormName = theFormName.Substring(0, index);
                    }

                    logger.Info("About to get the lock object.");

                    // The mutex is obtained before the try block, so a failure while creating it
                    // propagates without reaching the finally that releases it.
                    Mutex theMutex = GetLockObject(theFormId);

                    logger.Info("Got the lock object.");

                    if(timer_logger.IsDebugEnabled)
                    {
                        timer_logger.Debug("Point {1}: {0}", DateTime.Now.Subtract(timerNow), "Before lock");
                    }

                    logger.Info("About to lock the form.");

                    // Everything from WaitOne to building the form runs under the per-form mutex.
                    // This keeps two requests for the same form from rewriting or reading its
                    // cache directory at the same time.
                    try
                    {
                        theMutex.WaitOne();

                        if (logger.IsDebugEnabled)
                        {
                            logger.Debug("Locked the form '{0}'.", theFormId.ToString());
                        }

                        bool fileReplaced = false;

                        DateTime fileModificationTime = formFile.TimeLastModified;
                        // For a cache file that does not exist, FileInfo.LastWriteTimeUtc returns
                        // a fixed default time instead of throwing, so this line is safe before
                        // the existence check.
                        DateTime contentModificationTime = (new FileInfo(theFilename)).LastWriteTimeUtc;

                        bool formZombieExists = false;

                        // Looks for any "*.fz" file next to the cached template. Its presence is
                        // one of the three conditions for reusing the cache.
                        if ((new FileInfo(theFilename)).Directory.Exists)
                        {
                            formZombieExists = Directory.GetFiles((new FileInfo(theFilename)).DirectoryName, "*.fz").Length > 0;
                        }

                        if(logger.IsDebugEnabled)
                        {
                            logger.Debug("Time Last Modified: {0}", fileModificationTime.ToString());
                            logger.Debug("Last Write Time: {0}", contentModificationTime.ToString());

                            logger.Debug("Time Last Modified Ticks: {0}", fileModificationTime.Ticks);
                            logger.Debug("Last Write Time Ticks: {0}", contentModificationTime.Ticks);
                        }

                        if (logger.IsDebugEnabled)
                        {
                            logger.Debug("File '{0}' exists: {1}", theFilename, File.Exists(theFilename));
                            logger.Debug("Time Last Modified == Last Write Time: {0}", fileModificationTime.Equals(contentModificationTime));
                            logger.Debug("Form Zombie Exists: {0}", formZombieExists);
                        }

                        // The cache is reused only when all three hold: the file exists, its write
                        // time equals the library file's modification time, and an .fz file is
                        // present. For example, an existing file with matching times but no .fz
                        // file is still rewritten. DateTime.Equals compares ticks only, ignoring
                        // the Kind.
                        if ((!File.Exists(theFilename)) ||
                            (!fileModificationTime.Equals(contentModificationTime)) ||
                            (!formZombieExists))
                        {
                            logger.Info("Expanding files for the form '{0}'.", theName);

                            // CreateDirectory does nothing when the directory already exists, so
                            // this is safe on a partial cache.
                            Directory.CreateDirectory(theFileDirectoryName);

                            byte[] theBytes = formFile.OpenBinary();

                            // FileMode.Create truncates any stale copy rather than appending to
                            // it.
                            FileStream theFileStream = new FileStream(theFilename, FileMode.Create);
                            BinaryWriter theBinaryWriter = new BinaryWriter(theFileStream);
                            theBinaryWriter.Write(theBytes);
                            theBinaryWriter.Close();

                            (new FileInfo(theFilename)).LastWriteTime = formFile.TimeLastModified.ToLocalTime();

                            // Tells the processor that the template on disk is new, as opposed to
                            // an unchanged cached copy.
                            fileReplaced = true;
                        }

                        // The processor comes from the instance factory rather than being created
                        // directly. It receives the cached template path, the public temp
                        // locations, the replacement flag, the solution model and the
                        // configuration context.
                        IFormProcessor theFormProcessor =
                            (IFormProcessor)InstanceFactory.GetInstance().GetClassInstance(typeof(IFormProcessor));

                        // The solution model is keyed by the identifier's string form and can be
                        // null when no solution row exists.
                        ISolutionModel theSolutionModel =
                            GetSolutionModel(theFormId.GetStringIdentifier(), theConfigurationContext);

						FormProcessorProcessReturn theFormProcessorReturn =
								theFormProcessor.Process(theFilename, thePublicTempPath, fileReplaced, theSolutionModel,
								                         theConfigurationContext, thePublicTempDirectoryExt);

                        // Only the .xsn itself is written here, so manifest.xsf must already be in
                        // the cache directory, placed there by Process or an earlier run. If it is
                        // not, Load throws and the error is logged and rethrown.
                        string theManifest = theFileDirectoryName + "manifest.xsf";

                        XmlDocument theManifestDocument = new XmlDocument();
                        theManifestDocument.Load(theManifest);

						XmlNamespaceManager xmlNamespaceManager = FormUtility.LoadXmlNamespace(theManifestDocument);

						ArrayList theFormElementInfo = new ArrayList();
						// Every selected field must carry name, node and type attributes, because
						// a missing one throws NullReferenceException. The aggregation attribute
						// is optional and becomes null when absent.
						XmlNodeList theFields = theManifestDocument.SelectNodes("/xsf:xDocumentClass/xsf:listProperties/xsf:fields/xsf:field", xmlNamespaceManager);

                        foreach (XmlNode theField in theFields)
                        {
                            string aggregationValue =
                                theField.Attributes["aggregation"] != null ? theField.Attributes["aggregation"].Value : null;

                            theFormElementInfo.Add(new FormElementInfo
                                                       (theField.Attributes["name"].Value,
                                                        theField.Attributes["node"].Value,
                                                        theField.Attributes["type"].Value,
                                                        aggregationValue));
                        }

                        FormElementInfo[] theFormElementInfos = (FormElementInfo[])
                            theFormElementInfo.ToArray(typeof (FormElementInfo));

                        // Process definitions are looked up by web URL and extension-free form
                        // name. The error message is formatted first so it can be thrown below.
                        WFProcessDef[] theProcessDefs =
                  SVUtility.GetProcessDefs(theWeb.Url, theFormName);


                        String theNullProcessMessage =
                      String.Format(rm.GetString("Form.FormSourceDocumentLibrary.NoProcessDefinitions"),
                          theFormName, theWeb.Url);

                        // A null or empty result ends the call with NoProcessDefinitionsException
                        // instead of building a form.
                        if (theProcessDefs != null && theProcessDefs.Length > 0)
                        {
                            theReturn =
                                new FormDefaultImpl(theFormName, theFileDirectoryName, thePublicTempDirectoryUrl,
                                  theFormProcessorReturn.Template,
                               theFormProcessorReturn.SampleData,
                               theFormProcessorReturn.DefaultViewname,
                               theFormProcessorReturn.FormViews,
                               theFormProcessorReturn.FormDataObjects,
                               theFormElementInfos, theProcessDefs, theFileVersion,
                               theFormId);
                        }
                        else
                        {
                            throw new NoProcessDefinitionsException(theNullProcessMessage);
                        }
                    }
                    catch (Exception e)
                    {
                        // Each failure inside the lock is logged once here before being rethrown
                        // to the caller.
                        logger.Error("Exception thrown: {0}", LogUtility.GetString(e));

                        throw e;
                    }
                    finally
                    {
                        // Release and close run in the finally block so the named lock is freed
                        // whether building the form succeeded or threw, letting other waiters
                        // proceed.
                        theMutex.ReleaseMutex();
                        theMutex.Close();

                        if (logger.IsDebugEnabled)
                        {
                            logger.Debug("Unlocked the form '{0}' and closed the Mutex.", theFormId.ToString());
                        }
                    }

                    // Timing is logged only after a successful pass, because an exception leaves
                    // the block before this point.
                    if(timer_logger.IsDebugEnabled)
                    {
                        timer_logger.Debug("Point {1}: {0}", DateTime.Now.Subtract(timerNow), "After lock");
                    }
                }
            });

            trace_logger.Exiting();

            return theReturn;
        }
        /// <summary>
        /// Gets a form given the configuration context.
        /// </summary>
        /// <param name="theTransactionContext">The transaction context.</param>
        /// <param name="theConfigurationContext">The configuration context.</param>
        /// <param name="theFormId">The identifier of the form.</param>
        /// <returns>
        /// An IForm object.
        /// </returns>
        /// <exception cref="System.Exception">
        /// If there is no configuration or InfoPath session.
        /// </exception>
        public IForm GetForm(SVTransactionContext theTransactionContext,
            SVConfigurationContext theConfigurationContext, FormIdentifier theFormId)
        {
            // Wraps the transaction and configuration contexts and delegates to a four-argument
            // overload with process checking switched on. The wrapper is disposed when that call
            // returns.
            IForm theReturn = null;

            using (SVTransactionContextWrapper theContextWrapper = new SVTransactionContextWrapper(theTransactionContext, theConfigurationContext))
            {
                theReturn = GetForm(theTransactionContext, theContextWrapper.GetContext(),
                                    theFormId, true);
            }

            return theReturn;
        }

        /// <summary>
        /// Gets a form given the transaction context, configuration context and the form ID..
        /// </summary>
        /// <param name="theTransactionContext">The transaction context.</param>
        /// <param name="theConfigurationContext">The configuration context.</param>
        /// <param name="theFormId">The form ID.</param>
        /// <param name="theCheckProcesses">Whether to verify processes are assigned.</param>
        /// <returns>
        /// An IForm object.
        /// </returns>
        /// <exception cref="System.Exception">
        /// If there is no configuration or InfoPath session.
        /// </exception>
        public IForm GetForm(SVTransactionContext theTransactionContext,
            SVConfigurationContext theConfigurationContext, FormIdentifier theFormId, bool theCheckProcesses)
        {
            // Opens a context wrapper for the configuration and passes its WFContext to the main
            // identifier-based overload. The wrapper, and with it that context, is disposed as
            // soon as the form is built.
            trace_logger.Entering();

            IForm theReturn = null;

            using (ContextWrapper theContextWrapper = SVUtility.GetContextWrapper(theConfigurationContext))
            {
                WFContext theContext = theContextWrapper.GetContext();

                theReturn = GetForm(theTransactionContext, theContext, theFormId, theCheckProcesses);
            }

            trace_logger.Exiting();

            return theReturn;
        }

        /// <summary>
        /// Gets a form given the configuration context and form ID.
        /// </summary>
        /// <param name="theConfigurationContext">The configuration context.</param>
        /// <param name="theFormId">The form ID.</param>
        /// <param name="theCheckProcesses">Whether to verify processes are assigned.</param>
        /// <returns>
        /// An IForm object.
        /// </returns>
        /// <exception cref="System.Exception">
        /// If there is no configuration or InfoPath session.
        /// </exception>
        public IForm GetForm(SVConfigurationContext theConfigurationContext,
            FormIdentifier theFormId, bool theCheckProcesses)
        {
            // Same as the previous overload but without a transaction context, so process
            // definitions are neither taken from nor cached in one.
            trace_logger.Entering();

            IForm theReturn = null;

            using (ContextWrapper theContextWrapper = SVUtility.GetContextWrapper(theConfigurationContext))
            {
                WFContext theContext = theContextWrapper.GetContext();

                theReturn = GetForm(theContext, theFormId, theCheckProcesses);
            }

            trace_logger.Exiting();

            return theReturn;
        }

        /// <summary>
        /// Gets a form given the context and form ID.
        /// </summary>
        /// <param name="theContext">The specific context.</param>
        /// <param name="theFormId">The form ID.</param>
        /// <param name="theCheckProcesses">Whether to verify processes are assigned.</param>
        /// <returns>
        /// An IForm object.
        /// </returns>
        public IForm GetForm(WFContext theContext,
            FormIdentifier theFormId, bool theCheckProcesses)
        {
            // Passing a null transaction context means process definitions are fetched fresh on
            // every call.
            trace_logger.Entering();

            IForm theReturn = GetForm(null, theContext, theFormId, theCheckProcesses);

            trace_logger.Exiting();

            return theReturn;
        }

        /// <summary>
        /// Gets the Solution Model given the form reference.
        /// </summary>
        /// <param name="theFormReference">The form reference.</param>
        /// <param name="theConfigurationContext">The configuration context.</param>
        /// <returns>
        /// The solution model.
        /// </returns>
        private ISolutionModel GetSolutionModel(string theFormReference,
            SVConfigurationContext theConfigurationContext)
        {
            // Reads the SolutionXML column of the first WSSLN row whose FormReference matches and
            // parses it with SolutionFactory.FastCreate. The result is null when no row matches or
            // the stored XML is null or empty. A DBNull column value fails the string cast, and
            // any error is logged and rethrown.
            trace_logger.Entering();

            if (logger.IsDebugEnabled)
            {
                logger.Debug("Form Reference: {0}", theFormReference);
            }

            ISolutionModel theReturn = null;

            String solutionContent = null;

            try
            {
                using (ContextWrapper theWrapper = ZenteVex.SharePoint.Impl.SVUtility.GetContextWrapper(theConfigurationContext))
                {
                    WFContext theContext = theWrapper.GetContext();

                    String query =
                        "SELECT SolutionXML FROM WSSLN WHERE FormReference=@FormReference";

                    // The command runs on the connection that the WFContext supplies. The value is
                    // bound as a parameter, not concatenated into the SQL text.
                    SqlCommand command = new SqlCommand(query, theContext.getConn());
                    // A null reference is sent as an empty string, which typically matches no row
                    // and so yields a null model.
                    command.Parameters.AddWithValue("@FormReference", theFormReference ?? String.Empty);

                    SqlDataReader dataReader = command.ExecuteReader();

                    if (dataReader.Read())
                    {
                        solutionContent = (String)dataReader["SolutionXML"];
                        logger.Info("BRANCH: Solution Content was retrieved.");
                    }

                    dataReader.Close();
                }

                if (!String.IsNullOrEmpty(solutionContent))
                {
                    // Parsing happens after the wrapper and reader are closed, so a parse failure
                    // does not hold the database context open.
                    theReturn = SolutionFactory.FastCreate(solutionContent);
                    logger.Info("BRANCH: Solution was loaded.");
                }
                else
                {
                    logger.Info("BRANCH: SolutionXML is empty.");
                }
            }
            catch (Exception e)
            {
                logger.Error("Exception thrown: {0}", e.ToString());
                throw e;
            }

            trace_logger.Exiting();

            return theReturn;
        }
        /// <summary>
        /// Gets a form given the context and form ID.
        /// </summary>
        /// <param name="theTransactionContext">The transaction context.</param>
        /// <param name="theContext">The specific context.</param>
        /// <param name="theFormId">The form ID.</param>
        /// <param name="theCheckProcesses">Whether to verify processes are assigned.</param>
        /// <returns>
        /// An IForm object.
        /// </returns>
        public IForm GetForm(SVTransactionContext theTransactionContext,
            WFContext theContext, FormIdentifier theFormId, bool theCheckProcesses)
        {
            // The working method behind the identifier-based overloads. It opens the site and web
            // from the GUIDs in the form ID, then picks the current file or a stored historical
            // version. It then locks, refreshes the cache, runs the processor, reads manifest
            // fields and attaches process definitions, reusing any definitions cached on the
            // transaction context.
            trace_logger.Entering();

            if (timer_logger.IsDebugEnabled)
            {
                SVTimerManager.Start(MethodBase.GetCurrentMethod().DeclaringType.ToString() +
                    "." + MethodBase.GetCurrentMethod().Name);
            }

            if(logger.IsDebugEnabled)
			{
				logger.Debug("FormId.SiteGuid = {0}", theFormId.SiteGuid);
				logger.Debug("FormId.WebGuid = {0}", theFormId.WebGuid);
				logger.Debug("FormId.ItemId = {0}", theFormId.ItemId);
				logger.Debug("FormId.Version = {0}", theFormId.Version);
			}

			IForm theReturn = null;

			// Configuration is derived from the WFContext rather than passed in, so every overload
			// sees the configuration of the context it supplied.
			SVConfigurationContext theConfigurationContext = theContext.GetConfigurationContext();

			IConfigurationFactory theConfigurationFactory =
				(IConfigurationFactory) InstanceFactory.GetInstance().GetClassInstance(typeof(IConfigurationFactory));

			IConfiguration theConfiguration = theConfigurationFactory.GetConfiguration(theConfigurationContext);

            string theFilename = "";

            SVCoreUtility.RunWithElevatedPrivileges(delegate()
            {
                SPWeb theWeb = null;

                SiteWebPair theSiteWebPairPointer = null;

                bool createdSiteWebPair = true;

                try
                {
                    if(theWeb == null)
                    {
                        // The GUID strings must be well formed, otherwise the Guid constructor
                        // throws FormatException before anything is opened.
                        Guid theSiteGuid = new Guid(theFormId.SiteGuid);
                        Guid theWebGuid = new Guid(theFormId.WebGuid);

                        // The site/web pair opened here is disposed by the outer finally block
                        // once the form has been built or the call has failed.
                        theSiteWebPairPointer = SVCoreUtility.GetSiteWebPair(theSiteGuid, theWebGuid);

                        SPSite theSite = theSiteWebPairPointer.Site;
                        theWeb = theSiteWebPairPointer.Web;
                    }

                    SPDocumentLibrary formsLibrary = (SPDocumentLibrary) theWeb.Lists[SVConstants.FORMSLIBRARY_NAME];

                    // ItemId must be a decimal integer string, because Convert.ToInt32 throws
                    // FormatException otherwise.
                    SPListItem theFormItem = SVUtility.GetListItemByID(formsLibrary, Convert.ToInt32(theFormId.ItemId));

                    SPFile formFile = theFormItem.File;

                    if(logger.IsDebugEnabled)
                    {
                        logger.Debug("Form File Name: {0}", formFile.Url);
                    }

                    SPFileVersion formFileVersion = null;

                    int theFileVersion = Convert.ToInt32(theFormId.Version);

                    if(logger.IsDebugEnabled)
                    {
                        logger.Debug("Form Version from Form ID: {0}", theFileVersion);
                        logger.Debug("File Version: {0}", formFile.UIVersion);
                    }

                    // Version 0, or a version equal to the current UIVersion, uses the current
                    // file. Any other value is looked up in the file's history. For example,
                    // identifier version 3 with a current UIVersion of 5 searches the versions for
                    // ID 3.
                    if((theFileVersion != 0) && (theFileVersion != formFile.UIVersion))
                    {
                        logger.Info("About to search for form version.");

                        logger.Info("About to get the file versions.");

                        SPFileVersionCollection formFileVersions = formFile.Versions;

                        logger.Info("Got the file versions.");

                        formFileVersion = null;

                        // Linear search that stops at the first version whose ID equals the
                        // requested one.
                        for(int i = 0; i < formFileVersions.Count; i++)
                        {
                            SPFileVersion ithFileVersion = formFileVersions[i];

                            if (logger.IsDebugEnabled)
                            {
                                logger.Debug("Considering file version: {0}", ithFileVersion.ID);
                            }

                            if (ithFileVersion.ID == theFileVersion)
                            {
                                if(logger.IsDebugEnabled)
                                {
                                    logger.Debug("File Version: {0}", ithFileVersion.ID);
                                }

                                formFileVersion = ithFileVersion;

                                break;
                            }
                        }

                        // A requested version that is absent from the history ends the call with
                        // the localized InconsistentVersion message.
                        if(formFileVersion == null)
                        {
                            logger.Info("File version was null.  About to throw exception.");

                            throw new Exception(rm.GetString("Form.FormSourceDocumentLibrary.InconsistentVersion"));
                        }

                        logger.Info("Searched for form version.");
                    }

                    // Turns the "latest" marker 0 into a concrete number before the identifier is
                    // used for directories and the mutex name.
                    if(theFileVersion == 0)
                    {
                        logger.Info("Version is 0.  Setting to current file version.");

                        theFileVersion = formFile.UIVersion;
                    }

                    // This changes the caller's FormIdentifier object, so after the call it holds
                    // the concrete version instead of 0.
                    theFormId.Version = theFileVersion.ToString();

                    string theFileDirectoryName = FormUtility.GetFormCacheDirectory(theConfiguration, theFormId, theConfigurationContext.svDT.RegionalSettings);
                    string thePublicTempPath = FormUtility.GetFormPublicTempDirectory(theConfiguration, theFormId);
                    string[] thePublicTempDirectoryExt = FormUtility.GetFormPublicTempDirectoryExtended(theConfiguration, theFormId);
                    string thePublicTempDirectoryUrl = FormUtility.GetTempDirectoryServerRelativeUrl(theConfiguration, theFormId);

                    if(logger.IsDebugEnabled)
                    {
                        logger.Debug("List Item XML: {0}", theFormItem.Xml);
                    }

                    string theFormFilename = theFormItem[SVConstants.SPFIELD_FILENAME].ToString();

                    theFilename = theFileDirectoryName + theFormFilename;

                    string theFormName = theFormFilename;

                    int index = theFormName.LastIndexOf(".");

                    if(index != -1)
                    {
                        theFormName = theFormName.Substring(0, index);
                    }

                    logger.Info("About to get the lock object.");

                    Mutex theMutex = GetLockObject(theFormId);

                    logger.Info("Got the lock object.");

                    logger.Info("About to lock the form.");

                    try
                    {
                        theMutex.WaitOne();

                        if (logger.IsDebugEnabled)
                        {
                            logger.Debug("Locked the form '{0}'.", theFormId.ToString());
                        }

                        DateTime fileModificationTime = formFile.TimeLastModified;
                        DateTime contentModificationTime = (new FileInfo(theFilename)).LastWriteTimeUtc;

                        bool formZombieExists = false;

                        if((new FileInfo(theFilename)).Directory.Exists)
                        {
                            formZombieExists = Directory.GetFiles((new FileInfo(theFilename)).DirectoryName, "*.fz").Length > 0;
                        }

                        bool fileReplaced = false;

                        if ((!File.Exists(theFilename)) ||
                            (!fileModificationTime.Equals(contentModificationTime)) ||
                            (!formZombieExists))
                        {
                            Directory.CreateDirectory(theFileDirectoryName);

                            byte[] theBytes = null;

                            // When a historical version was found its bytes are cached; otherwise
                            // the current file's bytes are.
                            if(formFileVersion != null)
                            {
                                theBytes = formFileVersion.OpenBinary();
                            }
                            else
                            {
                                theBytes = formFile.OpenBinary();
                            }

                            FileStream theFileStream = new FileStream(theFilename, FileMode.Create);
                            BinaryWriter theBinaryWriter = new BinaryWriter(theFileStream);

                            // The finally block closes the writer, and the stream it wraps, even
                            // when the write fails.
                            try
                            {
                                theBinaryWriter.Write(theBytes);
                            }
                            catch (Exception e)
                            {
                                throw e;
                            }
                            finally
                            {
                                theBinaryWriter.Close();
                            }

                            (new FileInfo(theFilename)).LastWriteTime = formFile.TimeLastModified.ToLocalTime();

                            fileReplaced = true;
                        }
                        IFormProcessor theFormProcessor =
                            (IFormProcessor)InstanceFactory.GetInstance().GetClassInstance(typeof(IFormProcessor));

                        ISolutionModel theSolutionModel =
                            GetSolutionModel(theFormId.GetStringIdentifier(), theConfigurationContext);

						FormProcessorProcessReturn theFormProcessorReturn =
								theFormProcessor.Process(theFilename, thePublicTempPath, fileReplaced, theSolutionModel,
								                         theConfigurationContext, thePublicTempDirectoryExt);

                        string theManifest = theFileDirectoryName + "manifest.xsf";

                        XmlDocument theManifestDocument = new XmlDocument();

                        theManifestDocument.Load(theManifest);

        XmlNamespaceManager xmlNamespaceManager = FormUtility.LoadXmlNamespace(theManifestDocument);

						ArrayList theFormElementInfo = new ArrayList();
						XmlNodeList theFields = theManifestDocument.SelectNodes("/xsf:xDocumentClass/xsf:listProperties/xsf:fields/xsf:field", xmlNamespaceManager);

                        foreach (XmlNode theField in theFields)
                        {
                            string aggregationValue =
                                theField.Attributes["aggregation"] != null ? theField.Attributes["aggregation"].Value : null;

                            theFormElementInfo.Add(new FormElementInfo
                                                       (theField.Attributes["name"].Value,
                                                        theField.Attributes["node"].Value,
                                                        theField.Attributes["type"].Value,
                                                        aggregationValue));
                        }

                        FormElementInfo[] theFormElementInfos = (FormElementInfo[])
                            theFormElementInfo.ToArray(typeof (FormElementInfo));

                        WFProcessDef[] theProcessDefs = null;
                 
                        // Definitions already stored on the transaction context are reused as they
                        // are, which avoids a repeated lookup within the same transaction.
                        if (theTransactionContext != null)
                        {
                            if (theTransactionContext.ProcessDefs != null)
                            {
                                theProcessDefs = theTransactionContext.ProcessDefs;
                            }
                        }

                        if (theProcessDefs == null)
                        {
                            // On a cache miss the definitions are fetched through the WFContext
                            // and, when a transaction context exists, stored on it for later
                            // calls. A null result is stored as null, so the next call fetches
                            // again.
                            theProcessDefs = SVUtility.GetProcessDefs(theContext,
                                theWeb.Url, theFormName);

                            if (theTransactionContext != null)
                            {
                                theTransactionContext.ProcessDefs = theProcessDefs;
                            }
                        }

                        string theNullProcessMessage =
                            String.Format(rm.GetString("Form.FormSourceDocumentLibrary.NoProcessDefinitions"),
                                theFormName, theWeb.Url);
                        

                        // With theCheckProcesses false the form is built even when the definitions
                        // are null or empty. With it true, an empty result throws
                        // NoProcessDefinitionsException.
                        if (!theCheckProcesses || (theProcessDefs != null && theProcessDefs.Length > 0))
                        {
                            theReturn =
                                new FormDefaultImpl(theFormName, theFileDirectoryName, thePublicTempDirectoryUrl,
                                                    theFormProcessorReturn.Template,
                                                    theFormProcessorReturn.SampleData,
                                                    theFormProcessorReturn.DefaultViewname,
                                                    theFormProcessorReturn.FormViews,
                                                    theFormProcessorReturn.FormDataObjects,
                                                    theFormElementInfos, theProcessDefs, theFileVersion,
                                                    theFormId);
                        }
                        else
                        {
                            throw new NoProcessDefinitionsException(theNullProcessMessage);
                        }
                    }
                    catch (Exception e)
                    {
                        logger.Error("Exception thrown: {0}", LogUtility.GetString(e));

                        throw e;
                    }
                    finally
                    {
                        theMutex.ReleaseMutex();
                        theMutex.Close();

                        if(logger.IsDebugEnabled)
                        {
                            logger.Debug("Unlocked the form '{0}' and closed the Mutex.", theFormId.ToString());
                        }
                    }
                }
                finally
                {
                    // The flag is set to true at its declaration and never changed, so the pair
                    // opened above is disposed here on every exit.
                    if (createdSiteWebPair)
                    {
                        theSiteWebPairPointer.Dispose();
                    }
                }
            });

            // The timer is stopped under the same debug check that started it, so timing stays
            // paired when that setting does not change mid-call.
            if (timer_logger.IsDebugEnabled)
            {
                SVTimerManager.Stop();
            }

            trace_logger.Exiting();

            return theReturn;
        }

        #endregion
    }

    /// <summary>
    /// A factory to obtain FormSourceDocumentLibraryImpl objects for the entire
    /// application.
    /// </summary>
    [Pluggable("ZenteVex.Form.FormSourceFactoryDefaultImpl", "")]
    public class FormSourceFactoryDefaultImpl: IFormSourceFactory
    {
        /// <summary>
        /// Gets the form source for a site.
        /// </summary>
        /// <param name="theSite">The GUID of the site.</param>
        /// <returns>
        /// The form source.
        /// </returns>
        public IFormSource GetFormSource(String theSite)
        {
            // Each call creates a new, unshared source bound to the given site string. The string
            // is not validated here, so an empty one leads to an empty GetForms result.
            return new FormSourceDocumentLibraryImpl(theSite);
        }
	}
}
