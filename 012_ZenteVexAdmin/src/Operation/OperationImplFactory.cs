/*
 * Turns an admin command name and its raw argument array into an IOperation object and returns it
 * to the caller. The six-parameter GetOperation is a long chain of name tests. Each branch walks
 * the arguments once and stores the value that follows each flag it recognises. It then checks its
 * required values and either constructs the matching operation class or throws an Exception whose
 * text comes from the localized ArgumentError resource. The other two GetOperation overloads work
 * out the local URL and config file and then delegate to it, except that the five-parameter one
 * handles removedump and deletesavedforms itself. AddFarmSpecificArgumentsIfNeeded and
 * IsFarmScopeCommand inspect or extend the argument list, and GetPassword reads a masked secret
 * from the console for the setpassword and encryptvalue branch.
 */
using System;
using System.Text;
using ZenteVex;
using System.Collections;
using ZenteVex.Admin.Operation;
using System.Resources;
using ZenteVex.SVCore;
using System.Security;
using System.Reflection;
namespace ZenteVex.Admin.Operation
{
    /// <summary>
    /// Every member is static, and the resource manager is the only shared state, so the factory
    /// can be called from anywhere without setup. The class can still be instantiated, but its
    /// instances hold nothing.
    /// </summary>
    public class OperationImplFactory
    {
        /// <summary>
        /// Looks up localized message text by key in the resource set with this base name, embedded
        /// in the executing assembly. Most branches use it to build their argument error, passing
        /// the operation name as the single format argument.
        /// </summary>
        private static ResourceManager rm = new ResourceManager("SVAdmin.SVAdm", Assembly.GetExecutingAssembly());

        /// <summary>
        /// Creates a date object
        /// </summary>
        /// <param name="theDateString"> string formatted based on local culture. </param>
        /// <returns></returns>
        private static DateTime GetLocalizedDateTime(string theDateString)
        {
            // DateTime.Parse reads the text with the current thread culture, so the day and month
            // order follows the machine's regional settings. The MinValue start is never returned
            // on failure, because a parse error leaves through the catch below. A null string
            // raises ArgumentNullException and unparseable text raises FormatException, and both
            // reach whoever called GetOperation.
            DateTime retValue = DateTime.MinValue;
            try
            {
                retValue = DateTime.Parse(theDateString);
            }
            catch (Exception)
            {
                // The bare throw rethrows the same exception object with its original stack trace,
                // so the behaviour is the same as calling DateTime.Parse directly.
                throw;
            }
            return retValue;
        }

        /// <summary>
        /// Creates a new operation object.
        /// </summary>
        /// <param name="theOperation">Operation name.</param>
        /// <param name="theArgs">String array that contains the operation arguments.</param>
        /// <param name="theLocalUrl">URL of the SharePoint SERVER instance.</param>
        /// <param name="theConfigFile">Full path of the config file.</param>
        /// <param name="all">Farm scope setting : true or false</param>
        /// <param name="svDT">The current farm's datetime.</param>
        /// <returns>An operation object.</returns>
        public static IOperation GetOperation(string theOperation, string[] theArgs, string theLocalUrl, string theConfigFile, bool all, SVDateTime svDT)
        {
            // Both stay null for the exact name setpassword, so that branch hands a null context
            // to OperationSetPasswordImpl. The test uses ==, which is ordinal and case-sensitive,
            // so a differently cased spelling such as SetPassword still loads configuration here.
            SVConfigurationContext svContext = null;
            IGlobalConfiguration svGlobalConfig = null;
            // Configuration is loaded before the name is dispatched. A name that matches no branch
            // therefore still builds a context and loads the global configuration before falling
            // through to return null.
            if (theOperation != "setpassword")
            {
                svContext = new SVConfigurationContext(theLocalUrl);
                svGlobalConfig = GlobalConfigurationFactory.GetInstance().GetGlobalConfiguration(svContext);
            }
            IOperation opImpl = null;
            // Only this branch matches its name case-insensitively; every other branch compares
            // with ==, which is ordinal. For example, DeleteFormCache selects this branch, while
            // PublishForm matches nothing and yields null.
            if (string.Compare(theOperation, "deleteformcache", StringComparison.InvariantCultureIgnoreCase) == 0)
            {
                svContext = new SVConfigurationContext(theLocalUrl);

                // All values start as the empty string rather than null, so whichever constructor
                // is chosen below receives non-null strings for flags that were never given.
                string scope = string.Empty, url = string.Empty, username = string.Empty, list = string.Empty, sitecollection = string.Empty, web = string.Empty, keyName = string.Empty;
                bool verbose = false;
                // The same parsing shape recurs in every branch. A flag that takes a value
                // consumes the next element through ++i, whatever that element is, so "-url -list
                // x" stores "-list" as the url and skips "x". Unknown elements are skipped, and a
                // repeated flag keeps its last value. A value-taking flag in the last position
                // makes theArgs[++i] throw IndexOutOfRangeException.
                for (int i = 0; i < theArgs.Length; i++)
                {
                    // Here, and only in this loop, flag names are matched ignoring case, and each
                    // value is passed through HttpUtility.UrlDecode. As a result, "%20" and "+"
                    // both become a space, so callers can pass encoded values that contain spaces
                    // or reserved characters.
                    if (string.Compare(theArgs[i], "-scope", StringComparison.InvariantCultureIgnoreCase) == 0)
                    {
                        scope = System.Web.HttpUtility.UrlDecode(theArgs[++i]);
                    }
                    else if (string.Compare(theArgs[i], "-url", StringComparison.InvariantCultureIgnoreCase) == 0)
                    {
                        url = System.Web.HttpUtility.UrlDecode(theArgs[++i]);
                    }
                    else if (string.Compare(theArgs[i], "-username", StringComparison.InvariantCultureIgnoreCase) == 0)
                    {
                        username = System.Web.HttpUtility.UrlDecode(theArgs[++i]);
                    }
                    else if (string.Compare(theArgs[i], "-list", StringComparison.InvariantCultureIgnoreCase) == 0)
                    {
                        list = System.Web.HttpUtility.UrlDecode(theArgs[++i]);
                    }
                    else if (string.Compare(theArgs[i], "-site", StringComparison.InvariantCultureIgnoreCase) == 0)
                    {
                        sitecollection = System.Web.HttpUtility.UrlDecode(theArgs[++i]);
                    }
                    else if (string.Compare(theArgs[i], "-web", StringComparison.InvariantCultureIgnoreCase) == 0)
                    {
                        web = System.Web.HttpUtility.UrlDecode(theArgs[++i]);
                    }
                    else if (string.Compare(theArgs[i], "-verbose", StringComparison.InvariantCultureIgnoreCase) == 0 || string.Compare(theArgs[i], "-v", StringComparison.InvariantCultureIgnoreCase) == 0)
                    {
                        verbose = true;
                    }
                    else if (string.Compare(theArgs[i], "-keyname", StringComparison.InvariantCultureIgnoreCase) == 0)
                    {
                        keyName = System.Web.HttpUtility.UrlDecode(theArgs[++i]);
                    }
                }


                // Chooses between two constructor overloads. When both -site and -web are
                // non-empty, the site-collection and web form is used and any -url is ignored.
                // Otherwise the url form is used even if url is empty, because this branch never
                // rejects its arguments.
                if (!string.IsNullOrEmpty(sitecollection) && !string.IsNullOrEmpty(web))
                {
                    opImpl = new OperationDeleteFormLibraryCache(svContext, sitecollection, web, list, scope, keyName, username, verbose);
                }
                else
                {
                    opImpl = new OperationDeleteFormLibraryCache(svContext, url, list, scope, keyName, username, verbose);
                }
            }
            else if (theOperation == "setoption")
            {
                // An id of 0 means "not given" and fails the check below. Convert.ToInt64 throws
                // FormatException for non-numeric text and OverflowException outside the long
                // range, and either aborts the whole call.
                long processDefId = 0;
                string values = null;
                string swimlaneName = null;
                for (int i = 0; i < theArgs.Length; i++)
                {
                    if (theArgs[i] == "-swimlane")
                    {
                        swimlaneName = theArgs[++i];
                    }
                    else if (theArgs[i] == "-values")
                    {
                        values = theArgs[++i];
                    }
                    else if (theArgs[i] == "-processdefinitionid")
                    {
                        processDefId = System.Convert.ToInt64(theArgs[++i]);
                    }
                }
                // All three are required: non-empty values and swimlane text and a strictly
                // positive id. For example, "-processdefinitionid -5" parses to -5 and then fails
                // this test, which throws the argument error.
                if (values != null && values.Length > 0 && swimlaneName != null && swimlaneName.Length > 0 && processDefId > 0)
                {
                    // Receives the global configuration loaded before dispatch, as do several
                    // other branches below.
                    opImpl = new OperationSetOptionImpl(processDefId, swimlaneName, values, svGlobalConfig);
                }
                else
                {
                    // Formats the operation name into the shared ArgumentError message. The caller
                    // only learns that the arguments were incomplete, not which flag was missing;
                    // the same holds for every later throw built this way.
                    string msg = string.Format(rm.GetString("svadm.OperationImplFactory.ArgumentError"), theOperation);
                    throw new Exception(msg);
                }
            }
            else if (theOperation == "enumprocessdefinitions")
            {
                string url = null;
                // Only -url is recognised; every other element is skipped.
                for (int i = 0; i < theArgs.Length; i++)
                {
                    if (theArgs[i] == "-url")
                    {
                        url = theArgs[++i];
                    }
                }
                // A url that is present but empty counts as missing, just like an absent one.
                if (url != null && url.Length > 0)
                {
                    opImpl = new OperationEnumProcessDefinitions(url, svGlobalConfig);
                }
                else
                {
                    string msg = string.Format(rm.GetString("svadm.OperationImplFactory.ArgumentError"), theOperation);
                    throw new Exception(msg);
                }
            }
            else if (theOperation == "describeprocessdefinition")
            {
                long processDefId = 0;
                for (int i = 0; i < theArgs.Length; i++)
                {
                    // The process definition id comes from -id here, not -processdefinitionid as
                    // in setoption.
                    if (theArgs[i] == "-id")
                    {
                        processDefId = System.Convert.ToInt64(theArgs[++i]);
                    }
                }
                // Unlike setoption, any non-zero id is accepted, including a negative one. Only 0,
                // which is the default when -id is absent, is rejected.
                if (processDefId != 0)
                {
                    opImpl = new OperationDescribeProcessDefinitionImpl(processDefId, svGlobalConfig);
                }
                else
                {
                    string msg = string.Format(rm.GetString("svadm.OperationImplFactory.ArgumentError"), theOperation);
                    throw new Exception(msg);
                }
            }
            else if (theOperation == "copysitegroup")
            {
                string url = null;
                string source = null;
                string dest = null;
                string description = null;
                // All four values are plain strings copied without decoding.
                for (int i = 0; i < theArgs.Length; i++)
                {
                    if (theArgs[i] == "-url")
                    {
                        url = theArgs[++i];
                    }
                    else if (theArgs[i] == "-source")
                    {
                        source = theArgs[++i];
                    }
                    else if (theArgs[i] == "-destination")
                    {
                        dest = theArgs[++i];
                    }
                    else if (theArgs[i] == "-description")
                    {
                        description = theArgs[++i];
                    }
                }
                // All four values are mandatory here, the description included; an empty
                // description fails the same way as a missing one.
                if ((url != null && url.Length > 0) && (source != null && source.Length > 0) && (dest != null && dest.Length > 0) && (description != null && description.Length > 0))
                {
                    opImpl = new OperationCopySiteGroupImpl(url, source, dest, description);
                }
                else
                {
                    string msg = string.Format(rm.GetString("svadm.OperationImplFactory.ArgumentError"), theOperation);
                    throw new Exception(msg);
                }
            }
            else if (theOperation == "publishprocess")
            {
                //publishprocess -url http://central -processname <> -list folder/listname -process xml -publishername <> -publisherpassword <>
                string url = null;
                string listName = null;
                string procName = null;
                string xmlFile = null;
                string procStatusUser = null;
                string procStatusPassword = null;
                string commaDelimitedDomains = null;
                string replacementFile = null;
                int listType = 0; //officially, there is no list type with value zero.
                // Parsing of the flags in this branch is case-sensitive, and the values are used
                // verbatim, with no URL decoding.
                for (int i = 0; i < theArgs.Length; i++)
                {
                    if (theArgs[i] == "-url")
                    {
                        url = theArgs[++i];
                    }
                    else if (theArgs[i] == "-list")
                    {
                        listName = theArgs[++i];
                    }
                    else if (theArgs[i] == "-process")
                    {
                        procName = theArgs[++i];
                    }
                    else if (theArgs[i] == "-processname")
                    {
                        xmlFile = theArgs[++i];
                    }
                    else if (theArgs[i] == "-user")
                    {
                        procStatusUser = theArgs[++i];
                    }
                    else if (theArgs[i] == "-password")
                    {
                        procStatusPassword = theArgs[++i];
                    }
                    else if (theArgs[i] == "-domain")
                    {
                        commaDelimitedDomains = theArgs[++i];
                    }
                    else if (theArgs[i] == "-listtype")
                    {
                        // Convert.ToInt32 throws FormatException on non-numeric text, so an
                        // invalid -listtype aborts the call instead of falling back to 0.
                        listType = System.Convert.ToInt32(theArgs[++i]);
                    }
                    else if (theArgs[i] == "-replacementfile")
                    {
                        replacementFile = theArgs[++i];
                    }
                    else if (theArgs[i] == "-workflowserver")
                    {
                        string workflowServer = theArgs[++i];
                    }
                }
                // The checks are nested: a url, then either a list name or a positive list type,
                // then both of the other two names. For example, "-url u -listtype 5 -process p
                // -processname n" passes without any -list.
                if (url != null && url.Length > 0)
                {
                    if ((listName != null && listName.Length > 0) || listType > 0)
                    {
                        // The credentials, domains and replacement file are optional and may reach
                        // the constructor as null.
                        if (procName != null && procName.Length > 0 && xmlFile != null && xmlFile.Length > 0)
                        {
                            opImpl = new OperationPublishProcessImpl(url, listName, procName, xmlFile, procStatusUser, procStatusPassword, commaDelimitedDomains, listType, replacementFile);
                        }
                        else
                        {
                            string msg = string.Format(rm.GetString("svadm.OperationImplFactory.ArgumentError"), theOperation);
                            throw new Exception(msg);
                        }
                    }
                    else
                    {
                        string msg = string.Format(rm.GetString("svadm.OperationImplFactory.ArgumentError"), theOperation);
                        throw new Exception(msg);
                    }
                }
                else
                {
                    // Each level of the nested check throws an identical message, so the three
                    // failure paths cannot be told apart by the caller.
                    string msg = string.Format(rm.GetString("svadm.OperationImplFactory.ArgumentError"), theOperation);
                    throw new Exception(msg);
                }
            }
            else if (theOperation == "publishsolution")
            {
                string solutionPath = null;
                string domain = null;
                string userName = null;
                string password = null;
                // Both switches are set by their presence alone and take no value.
                bool forceUpdateNameTemplate = false;
                bool republishScripts = false;

                for (int i = 0; i < theArgs.Length; i++)
                {
                    if (theArgs[i] == "-solutionpath")
                    {
                        solutionPath = theArgs[++i];
                    }
                    else if (theArgs[i] == "-domain")
                    {
                        domain = theArgs[++i];
                    }
                    else if (theArgs[i] == "-user")
                    {
                        userName = theArgs[++i];
                    }
                    else if (theArgs[i] == "-password")
                    {
                        password = theArgs[++i];
                    }
                    else if (theArgs[i] == "-forceupdatenametemplate")
                    {
                        forceUpdateNameTemplate = true;
                    }
                    else if (theArgs[i] == "-republishscripts")
                    {
                        republishScripts = true;
                    }
                }
                // All four of path, domain, user and password must be non-empty. None of them has
                // a default.
                if (solutionPath != null && solutionPath.Length > 0 && domain != null && domain.Length > 0
                    && userName != null && userName.Length > 0 && password != null && password.Length > 0)
                {
                    opImpl = new OperationPublishSolutionImpl(solutionPath, domain, userName, password,
                        forceUpdateNameTemplate, republishScripts);
                }
                else
                {
                    // This branch throws a literal English message instead of the resource text,
                    // so the message is not localized.
                    throw new Exception("Incomplete argumenets. Verify -user -password -domain -solutionpath are correctly defined");
                }
            }
            else if (theOperation == "publishform")
            {
                string url = null;
                string xmlFile = null;
                string userName = null;
                string password = null;
                string domain = null;
                bool bAsync = false;
                // Keys and values collect in two lists in the order they appear, instead of the
                // last value winning. They are paired only by position, so "-key a -key b -value
                // x" yields two keys and one value, and the counts are not compared here.
                ArrayList keys = new ArrayList();
                ArrayList values = new ArrayList();
                string replacementFile = null;
                for (int i = 0; i < theArgs.Length; i++)
                {
                    if (theArgs[i] == "-url")
                    {
                        url = theArgs[++i];
                    }
                    else if (theArgs[i] == "-form")
                    {
                        xmlFile = theArgs[++i];
                    }
                    else if (theArgs[i] == "-user")
                    {
                        userName = theArgs[++i];
                    }
                    else if (theArgs[i] == "-password")
                    {
                        password = theArgs[++i];
                    }
                    else if (theArgs[i] == "-domain")
                    {
                        domain = theArgs[++i];
                    }
                    else if (theArgs[i] == "-async")
                    {
                        // Presence alone turns asynchronous publishing on.
                        bAsync = true;
                    }
                    else if (theArgs[i] == "-key")
                    {
                        keys.Add(theArgs[++i]);
                    }
                    else if (theArgs[i] == "-value")
                    {
                        values.Add(theArgs[++i]);
                    }
                    else if (theArgs[i] == "-replacementfile")
                    {
                        replacementFile = theArgs[++i];
                    }
                    else if (theArgs[i] == "-workflowserver")
                    {
                        string workflowServer = theArgs[++i];
                    }
                }
                // Only the url and the form file are required; user name, password and domain may
                // be null.
                if (url != null && url.Length > 0 && xmlFile != null && xmlFile.Length > 0)
                {
                    // ToArray with typeof(string) produces typed string arrays that the
                    // constructor can take. With no -key or -value flags these are empty arrays,
                    // not null.
                    string[] strKeys = (string[])keys.ToArray(typeof(string));
                    string[] strValues = (string[])values.ToArray(typeof(string));
                    opImpl = new OperationPublishFormImpl(url, xmlFile, userName, password, domain, strKeys, strValues, bAsync, replacementFile);
                }
                else
                {
                    string msg = string.Format(rm.GetString("svadm.OperationImplFactory.ArgumentError"), theOperation);
                    throw new Exception(msg);
                }
            }
            else if (theOperation == "addlogging")
            {
                // Nothing here is required, so this branch never throws for missing values. The
                // defaults are type "std" and level "Debug", and classes stays null unless
                // -classes is given.
                bool verbose = false;
                string type = "std";
                bool showStackTrace = false;
                bool clear = false;
                bool async = false;
                String level = "Debug";
                String[] classes = null;
                String workflowInstallationDirectory = string.Empty;
                for (int i = 0; i < theArgs.Length; i++)
                {
                    // Both the short and the long forms are accepted for verbose and type.
                    if (theArgs[i] == "-v" || theArgs[i] == "-verbose")
                    {
                        verbose = true;
                    }
                    else if (theArgs[i] == "-t" || theArgs[i] == "-type")
                    {
                        type = theArgs[++i];
                    }
                    else if (theArgs[i] == "-stacktrace")
                    {
                        showStackTrace = true;
                    }
                    else if (theArgs[i] == "-clear")
                    {
                        clear = true;
                    }
                    else if (theArgs[i] == "-async")
                    {
                        async = true;
                    }
                    else if (theArgs[i] == "-level")
                    {
                        level = theArgs[++i];
                    }
                    else if (theArgs[i] == "-classes")
                    {
                        string line = theArgs[++i];
                        // The value is split on commas and each piece is trimmed. For example, "A,
                        // B ,C" gives {"A","B","C"}, while "A,,B" keeps an empty middle entry,
                        // giving three elements.
                        classes = line.Split(new char[] { ',' });
                        for (int j = 0, jLen = classes.Length; j < jLen; j++)
                        {
                            classes[j] = classes[j].Trim();
                        }
                    }
                    else if (theArgs[i] == "-workflowInstallationDirectory")
                    {
                        workflowInstallationDirectory = theArgs[++i];
                    }

                }
                // The config file and the farm scope flag come from this method's parameters, not
                // from theArgs.
                opImpl = new OperationAddLoggingImpl(verbose, type, showStackTrace, theConfigFile, all, clear, level, async, classes, workflowInstallationDirectory);
            }
            else if (theOperation == "removelogging")
            {
                bool clear = false;
                string workflowInstallationDirectory = string.Empty;
                // Only -clear and the installation directory are read; the directory stays empty
                // unless given.
                for (int i = 0; i < theArgs.Length; i++)
                {
                    if (theArgs[i] == "-clear")
                    {
                        clear = true;
                    }
                    else if (theArgs[i] == "-workflowInstallationDirectory")
                    {
                        workflowInstallationDirectory = theArgs[++i];
                    }
                }
                opImpl = new OperationRemoveLoggingImpl(clear, workflowInstallationDirectory);
            }
            else if (theOperation == "archive")
            {
                string srcUrl = null;
                string srcList = null;
                string destUrl = null;
                string destList = null;
                string destFolder = null;
                // Sentinels stand in for "not given". endDate stays DateTime.MinValue and versions
                // stays "-1" until set, and the validity test below checks for both. startDate
                // gets a fixed early default so that an unset start still bounds a range. The
                // delete switches travel as the strings "yes" and "no", not as booleans.
                DateTime startDate = new DateTime(1970, 01, 01);
                DateTime endDate = DateTime.MinValue;
                string versions = "-1";
                string delete = "no";
                string deleteWorkflow = "no";
                string workflowColumn = null;
                // Holds the column name passed to the operation: "Modified" by default, or
                // "Created" once -usecreationdate appears.
                string statusColumn = "Modified";
                bool createFields = false;
                bool includeRunning = false;
                int recordLimit = 5000;
                int itemID = 0;
                string historyXml = string.Empty;
                for (int i = 0; i < theArgs.Length; i++)
                {
                    if (theArgs[i] == "-url")
                    {
                        srcUrl = theArgs[++i];
                    }
                    else if (theArgs[i] == "-list")
                    {
                        srcList = theArgs[++i];
                    }
                    else if (theArgs[i] == "-desturl")
                    {
                        destUrl = theArgs[++i];
                    }
                    else if (theArgs[i] == "-destlist")
                    {
                        destList = theArgs[++i];
                    }
                    else if (theArgs[i] == "-destfolder")
                    {
                        destFolder = theArgs[++i];
                    }
                    else if (theArgs[i] == "-date" || theArgs[i] == "-enddate")
                    {
                        endDate = GetLocalizedDateTime(theArgs[++i]);
                    }
                    else if (theArgs[i] == "-days")
                    {
                        endDate = DateTime.Now.AddDays(-System.Convert.ToDouble(theArgs[++i]));
                    }
                    else if (theArgs[i] == "-startdate")
                    {
                        startDate = GetLocalizedDateTime(theArgs[++i]);
                    }
                    else if (theArgs[i] == "-itemid")
                    {
                        // On failure, int.TryParse writes 0 into its out argument, so a
                        // non-numeric -itemid leaves itemID at 0, which the test below treats as
                        // absent.
                        int.TryParse(theArgs[++i], out itemID);
                    }
                    else if (theArgs[i] == "-versions")
                    {
                        versions = theArgs[++i];
                    }
                    else if (theArgs[i] == "-delete" || theArgs[i] == "-deleteitem")
                    {
                        delete = "yes";
                    }
                    else if (theArgs[i] == "-deleteworkflow" || theArgs[i] == "-deleteworkflows")
                    {
                        deleteWorkflow = "yes";
                    }
                    else if (theArgs[i] == "-createfields" || theArgs[i] == "-createcolumns")
                    {
                        createFields = true;
                    }
                    else if (theArgs[i] == "-workflowcolumn")
                    {
                        workflowColumn = theArgs[++i];
                    }
                    else if (theArgs[i] == "-includerunning")
                    {
                        includeRunning = true;
                    }
                    else if (theArgs[i] == "-recordlimit")
                    {
                        // Same TryParse rule: "-recordlimit abc" replaces the default 5000 with 0
                        // rather than keeping 5000.
                        int.TryParse(theArgs[++i], out recordLimit);
                    }
                    else if (theArgs[i] == "-archivehistoryxml")
                    {
                        historyXml = theArgs[++i];
                    }
                    else if (theArgs[i] == "-usecreationdate")
                    {
                        statusColumn = "Created";
                    }
                }

                // A history XML alone is enough. Otherwise the source url and list and the
                // destination url and list must all be present, plus at least one selection
                // criterion: an item id, an end date, or versions other than "-1". For example,
                // "-url a -list b -desturl c -destlist d -days 7" passes. These tests only check
                // for null, so empty strings pass.
                if (!String.IsNullOrEmpty(historyXml) || (srcUrl != null && srcList != null && destUrl != null && destList != null && (itemID != 0 || endDate != DateTime.MinValue || versions != "-1")))
                {
                    opImpl = new OperationArchiveImpl(srcUrl, srcList, destUrl, destList, startDate, endDate, itemID, versions, delete, createFields, deleteWorkflow, workflowColumn, includeRunning, recordLimit, historyXml, statusColumn);
                }
                else if (!String.IsNullOrEmpty(historyXml) || (srcUrl != null && srcList != null && destFolder != null && (itemID != 0 || endDate != DateTime.MinValue || versions != "-1")))
                {
                    opImpl = new OperationArchiveToFolderImpl(srcUrl, srcList, destFolder, startDate, endDate, itemID, versions, delete, createFields, deleteWorkflow, workflowColumn, includeRunning, recordLimit, historyXml, statusColumn);
                }
                else
                {
                    string msg = string.Format(rm.GetString("svadm.OperationImplFactory.ArgumentError"), theOperation);
                    throw new Exception(msg);
                }
            }
            else if (theOperation == "adddocmonitor")
            {
                string url = null;
                string list = null;
                string process = null;
                string ownerField = null;
                string timestampField = null;
                string swimlane = null;
                // The gatekeeper swimlane is read from -gatekeeperswimlane, not from -swimlane as
                // in setoption.
                for (int i = 0; i < theArgs.Length; i++)
                {
                    if (theArgs[i] == "-url")
                    {
                        url = theArgs[++i];
                    }
                    else if (theArgs[i] == "-list")
                    {
                        list = theArgs[++i];
                    }
                    else if (theArgs[i] == "-process")
                    {
                        process = theArgs[++i];
                    }
                    else if (theArgs[i] == "-ownerfield")
                    {
                        ownerField = theArgs[++i];
                    }
                    else if (theArgs[i] == "-timestampfield")
                    {
                        timestampField = theArgs[++i];
                    }
                    else if (theArgs[i] == "-gatekeeperswimlane")
                    {
                        swimlane = theArgs[++i];
                    }
                }
                // All six values must be present, but only null is tested, so an explicitly empty
                // value is accepted.
                if ((url != null && list != null && process != null && ownerField != null && timestampField != null && swimlane != null))
                {
                    opImpl = new OperationAddMonitor(url, list, process, ownerField, timestampField, swimlane, svGlobalConfig);
                }
                else
                {
                    string msg = string.Format(rm.GetString("svadm.OperationImplFactory.ArgumentError"), theOperation);
                    throw new Exception(msg);
                }
            }
            else if (theOperation == "removedocmonitor")
            {
                string url = null;
                string list = null;
                string process = null;
                for (int i = 0; i < theArgs.Length; i++)
                {
                    if (theArgs[i] == "-url")
                    {
                        url = theArgs[++i];
                    }
                    else if (theArgs[i] == "-list")
                    {
                        list = theArgs[++i];
                    }
                    else if (theArgs[i] == "-process")
                    {
                        process = theArgs[++i];
                    }
                }
                // As with adddocmonitor, only null is rejected here; empty strings pass through to
                // the constructor.
                if (url != null && list != null && process != null)
                {
                    opImpl = new OperationRemoveMonitor(url, list, process, svGlobalConfig);
                }
                else
                {
                    string msg = string.Format(rm.GetString("svadm.OperationImplFactory.ArgumentError"), theOperation);
                    throw new Exception(msg);
                }
            }
            else if (theOperation == "addformreport")
            {
                string url = null;
                string list = null;
                string interval = null;
                string xsl = null;
                string query = null;
                string subject = null;
                string recipient = null;
                for (int i = 0; i < theArgs.Length; i++)
                {
                    if (theArgs[i] == "-url")
                    {
                        url = theArgs[++i];
                    }
                    else if (theArgs[i] == "-list")
                    {
                        list = theArgs[++i];
                    }
                    else if (theArgs[i] == "-interval")
                    {
                        interval = theArgs[++i];
                    }
                    else if (theArgs[i] == "-xsl")
                    {
                        xsl = theArgs[++i];
                    }
                    else if (theArgs[i] == "-query")
                    {
                        query = theArgs[++i];
                    }
                    else if (theArgs[i] == "-subject")
                    {
                        subject = theArgs[++i];
                    }
                    else if (theArgs[i] == "-recipients")
                    {
                        recipient = theArgs[++i];
                    }
                }
                // Every value except query is required. Query is the one value that may reach the
                // constructor as null.
                if (url != null && list != null && interval != null && xsl != null && subject != null && recipient != null)
                {
                    opImpl = new OperationAddFormReportImpl(url, list, interval, xsl, query, subject, recipient, svGlobalConfig);
                }
                else
                {
                    string msg = string.Format(rm.GetString("svadm.OperationImplFactory.ArgumentError"), theOperation);
                    throw new Exception(msg);
                }
            }
            else if (theOperation == "removeformreport")
            {
                string url = null;
                string list = null;
                string recipient = null;
                for (int i = 0; i < theArgs.Length; i++)
                {
                    if (theArgs[i] == "-url")
                    {
                        url = theArgs[++i];
                    }
                    else if (theArgs[i] == "-list")
                    {
                        list = theArgs[++i];
                    }
                    else if (theArgs[i] == "-recipients")
                    {
                        recipient = theArgs[++i];
                    }
                }
                // The report to remove is identified by url, list and recipients together; all
                // three must be non-null.
                if (url != null && list != null && recipient != null)
                {
                    opImpl = new OperationRemoveFormReportImpl(url, list, recipient, svGlobalConfig);
                }
                else
                {
                    string msg = string.Format(rm.GetString("svadm.OperationImplFactory.ArgumentError"), theOperation);
                    throw new Exception(msg);
                }
            }
            else if (theOperation == "uploadlabeledassignments")
            {
                string URL = null;
                string CSVFilePath = null;
                string procStatusUser = null;
                string procStatusPassword = null;
                string commaDelimitedDomains = null;
                for (int i = 0; i < theArgs.Length; i++)
                {
                    if (theArgs[i] == "-url")
                    {
                        URL = theArgs[++i];
                    }
                    else if (theArgs[i] == "-csv")
                    {
                        CSVFilePath = theArgs[++i];
                    }
                    else if (theArgs[i] == "-user")
                    {
                        procStatusUser = theArgs[++i];
                    }
                    else if (theArgs[i] == "-password")
                    {
                        procStatusPassword = theArgs[++i];
                    }
                    else if (theArgs[i] == "-domain")
                    {
                        commaDelimitedDomains = theArgs[++i];
                    }
                    else if (theArgs[i] == "-workflowserver")
                    {
                        string workflowServer = theArgs[++i];
                    }
                }
                // Only the url and the CSV path are required; the credentials and domains are
                // optional.
                if (URL != null && URL.Length > 0 && CSVFilePath != null && CSVFilePath.Length > 0)
                {
                    opImpl = new OperationUploadLabeledAssignmentsImpl(URL, CSVFilePath, procStatusUser, procStatusPassword, commaDelimitedDomains);
                }
                else
                {
                    string msg = string.Format(rm.GetString("svadm.OperationImplFactory.ArgumentError"), theOperation);
                    throw new Exception(msg);
                }
            }
            else if (theOperation == "publishnametemplate")
            {
                string url = null;
                string name = null;
                string template = null;
                string seedValue = null;
                string userName = null;
                string password = null;
                string domain = null;
                // Overwrite is on by default. -overwrite restates it, -nooverwrite turns it off,
                // and if both appear the later one wins.
                bool overWrite = true;
                for (int i = 0; i < theArgs.Length; i++)
                {
                    if (theArgs[i] == "-url")
                    {
                        url = theArgs[++i];
                    }
                    else if (theArgs[i] == "-name")
                    {
                        name = theArgs[++i];
                    }
                    else if (theArgs[i] == "-template")
                    {
                        template = theArgs[++i];
                    }
                    else if (theArgs[i] == "-seedvalue")
                    {
                        seedValue = theArgs[++i];
                    }
                    else if (theArgs[i] == "-user")
                    {
                        userName = theArgs[++i];
                    }
                    else if (theArgs[i] == "-password")
                    {
                        password = theArgs[++i];
                    }
                    else if (theArgs[i] == "-domain")
                    {
                        domain = theArgs[++i];
                    }
                    else if (theArgs[i] == "-overwrite")
                    {
                        overWrite = true;
                    }
                    else if (theArgs[i] == "-nooverwrite")
                    {
                        overWrite = false;
                    }
                    else if (theArgs[i] == "-workflowserver")
                    {
                        string workflowServer = theArgs[++i];
                    }
                }
                // Url, name, template and seed value must all be non-empty; the credentials are
                // optional.
                if (url != null && url.Length > 0 && name != null && name.Length > 0
                    && template != null && template.Length > 0 && seedValue != null && seedValue.Length > 0)
                {
                    opImpl = new OperationPublishNameTemplateImpl(url, name, template, seedValue, userName, password, domain, overWrite);
                }
                else
                {
                    string msg = string.Format(rm.GetString("svadm.OperationImplFactory.ArgumentError"), theOperation);
                    throw new Exception(msg);
                }
            }
            else if (theOperation == "createcolumn")
            {
                string url = null;
                string list = null;
                string columnName = null;
                string columnType = null;
                string defaultValues = null;
                int listType = 0;
                for (int i = 0; i < theArgs.Length; i++)
                {
                    if (theArgs[i] == "-url")
                    {
                        url = theArgs[++i];
                    }
                    else if (theArgs[i] == "-name")
                    {
                        columnName = theArgs[++i];
                    }
                    else if (theArgs[i] == "-list")
                    {
                        list = theArgs[++i];
                    }
                    else if (theArgs[i] == "-listtype")
                    {
                        listType = System.Convert.ToInt32(theArgs[++i]);
                    }
                    else if (theArgs[i] == "-type")
                    {
                        columnType = theArgs[++i];
                    }
                    else if (theArgs[i] == "-values")
                    {
                        defaultValues = theArgs[++i];
                    }
                }
                // A column needs a url, a name and a type, plus either a list name or a positive
                // list type. Default values are optional and may be null.
                if (url != null && url.Length > 0 && columnName != null && columnName.Length > 0
                    && ((list != null && list.Length > 0) || listType > 0)
                    && columnType != null && columnType.Length > 0)
                {
                    opImpl = new OperationCreateColumnImpl(url, list, columnName, columnType, defaultValues, listType);
                }
                else
                {
                    string msg = string.Format(rm.GetString("svadm.OperationImplFactory.ArgumentError"), theOperation);
                    throw new Exception(msg);
                }
            }
            else if (theOperation == "createlistitem")
            {
                string url = null;
                string list = null;
                string fieldData = null;
                for (int i = 0; i < theArgs.Length; i++)
                {
                    if (theArgs[i] == "-url")
                    {
                        url = theArgs[++i];
                    }
                    else if (theArgs[i] == "-list")
                    {
                        list = theArgs[++i];
                    }
                    else if (theArgs[i] == "-fielddata")
                    {
                        fieldData = theArgs[++i];
                    }
                }
                // All three values must be non-empty; the field data is passed through as one
                // unparsed string.
                if (url != null && url.Length > 0 && list != null && list.Length > 0
                    && fieldData != null && fieldData.Length > 0)
                {
                    opImpl = new OperationCreateListItemImpl(url, list, fieldData);
                }
                else
                {
                    string msg = string.Format(rm.GetString("svadm.OperationImplFactory.ArgumentError"), theOperation);
                    throw new Exception(msg);
                }
            }
            else if (theOperation == "adddebugging" || theOperation == "adddebug")
            {
                // Both spellings build the same operation from the config file alone; theArgs is
                // not read.
                opImpl = new OperationInstallDebugImpl(theConfigFile);
            }
            else if (theOperation == "removedebugging" || theOperation == "removedebug")
            {
                opImpl = new OperationRemoveDebugImpl(theConfigFile);
            }
            else if (theOperation == "removedump")
            {
                // In this overload the installation directory stays empty unless given. The
                // five-parameter overload, by contrast, substitutes the installation directory for
                // an empty one.
                bool verbose = false;
                string workflowInstallationDirectory = string.Empty;
                for (int i = 0; i < theArgs.Length; i++)
                {
                    if (theArgs[i] == "-v" || theArgs[i] == "-verbose")
                    {
                        verbose = true;
                    }
                    else if (theArgs[i] == "-workflowInstallationDirectory")
                    {
                        workflowInstallationDirectory = theArgs[++i];
                    }
                }
                opImpl = new OperationRemoveDumpImpl(verbose, workflowInstallationDirectory);
            }
            else if (theOperation == "startdump")
            {
                bool verbose = false;
                for (int i = 0; i < theArgs.Length; i++)
                {
                    // Verbose is the only option startdump reads, so the operation is always built
                    // regardless of other arguments.
                    if (theArgs[i] == "-v" || theArgs[i] == "-verbose")
                    {
                        verbose = true;
                    }

                }
                opImpl = new OperationStartDumpImpl(verbose);
            }
            else if (theOperation == "setconfig")
            {
                string url = null;
                string list = null;
                string name = null;
                string value = null;
                int listType = 0;
                for (int i = 0; i < theArgs.Length; i++)
                {
                    if (theArgs[i] == "-url")
                    {
                        url = theArgs[++i];
                    }
                    else if (theArgs[i] == "-name")
                    {
                        name = theArgs[++i];
                    }
                    else if (theArgs[i] == "-list")
                    {
                        list = theArgs[++i];
                    }
                    else if (theArgs[i] == "-value")
                    {
                        value = theArgs[++i];
                    }
                    else if (theArgs[i] == "-listtype")
                    {
                        listType = System.Convert.ToInt32(theArgs[++i]);
                    }
                }
                // Url and name must be non-empty, and either a list name or a positive list type
                // must be given. The value itself is not checked, so omitting -value passes null
                // to the operation.
                if (url != null && url.Length > 0 && name != null && name.Length > 0
                    && ((list != null && list.Length > 0) || listType > 0))
                {
                    opImpl = new OperationSetConfigImpl(url, list, name, value, listType, svGlobalConfig);
                }
                else
                {
                    string msg = string.Format(rm.GetString("svadm.OperationImplFactory.ArgumentError"), theOperation);
                    throw new Exception(msg);
                }
            }
            else if (theOperation == "removeconfig")
            {
                string url = null;
                string list = null;
                string name = null;
                for (int i = 0; i < theArgs.Length; i++)
                {
                    if (theArgs[i] == "-url")
                    {
                        url = theArgs[++i];
                    }
                    else if (theArgs[i] == "-name")
                    {
                        name = theArgs[++i];
                    }
                    else if (theArgs[i] == "-list")
                    {
                        list = theArgs[++i];
                    }
                }
                // The list is optional here, unlike setconfig, and no list type is read.
                if (url != null && url.Length > 0 && name != null && name.Length > 0)
                {
                    opImpl = new OperationRemoveConfigImpl(url, list, name, svGlobalConfig);
                }
                else
                {
                    string msg = string.Format(rm.GetString("svadm.OperationImplFactory.ArgumentError"), theOperation);
                    throw new Exception(msg);
                }
            }
            else if (theOperation == "removeprocess" || theOperation == "deleteprocess")
            {
                //removeprocess -url <url> -processname <> -workflowserver <bool> -user <> -password <> -domain <>
                string url = null;
                string procName = null;
                string userName = null;
                string password = null;
                string domain = null;
                for (int i = 0; i < theArgs.Length; i++)
                {
                    if (theArgs[i] == "-url")
                    {
                        url = theArgs[++i];
                    }
                    else if (theArgs[i] == "-processname")
                    {
                        procName = theArgs[++i];
                    }
                    else if (theArgs[i] == "-user")
                    {
                        userName = theArgs[++i];
                    }
                    else if (theArgs[i] == "-password")
                    {
                        password = theArgs[++i];
                    }
                    else if (theArgs[i] == "-domain")
                    {
                        domain = theArgs[++i];
                    }
                    else if (theArgs[i] == "-workflowserver")
                    {
                        string workflowServer = theArgs[++i];
                    }
                }
                if (url != null && url.Length > 0 && procName != null && procName.Length > 0)
                {
                    opImpl = new OperationRemoveProcessImpl(url, procName, userName, password, domain);
                }
                else
                {
                    // The message always names deleteprocess, whichever of the two aliases was
                    // used.
                    string msg = string.Format(rm.GetString("svadm.OperationImplFactory.ArgumentError"), "deleteprocess");
                    throw new Exception(msg);
                }
            }
            else if (theOperation == "deletesavedforms")
            {

                bool dryRun = false;
                string url = null;
                string date = null;
                for (int i = 0; i < theArgs.Length; i++)
                {
                    if (theArgs[i] == "-url")
                    {
                        url = theArgs[++i];
                    }
                    else if (theArgs[i] == "-date")
                    {
                        // The date is parsed in the local culture and then written back in the
                        // round-trip "o" format. The operation thus receives culture-independent
                        // text, and a bad date stops the call with the parse exception.
                        DateTime aDate = GetLocalizedDateTime(theArgs[++i]);
                        date = aDate.ToString("o");
                    }
                    else if (theArgs[i] == "-dryrun")
                    {
                        dryRun = true;
                    }
                }
                // Only the url is required. date stays null when -date is absent, and dryRun
                // defaults to false.
                if (url != null && url.Length > 0)
                {
                    opImpl = new OperationDeleteSavedFormsImpl(url, date, dryRun);
                }
                else
                {
                    string msg = string.Format(rm.GetString("svadm.OperationImplFactory.ArgumentError"), theOperation);
                    throw new Exception(msg);
                }

            }
            else if (theOperation == "markinactiveprocesses")
            {
                bool dryRun = false;
                bool removeWorkflow = false;
                string notifyusernames = string.Empty;

                for (int i = 0; i < theArgs.Length; i++)
                {
                    if (theArgs[i] == "-dryrun")
                    {
                        dryRun = true;
                    }
                    else if (theArgs[i] == "-deleteworkflow" || theArgs[i] == "-deleteworkflows")
                    {
                        removeWorkflow = true;
                    }
                    else if (theArgs[i] == "-userstonotify")
                    {
                        notifyusernames = theArgs[++i];
                    }
                }
                // A dry run must name users to notify, and is rejected with its own resource
                // message otherwise. Without -dryrun, the user list may stay empty.
                if (dryRun && string.IsNullOrEmpty(notifyusernames))
                {
                    string msg = rm.GetString("svadm.OperationMarkInactiveProcess.DryRunMissingUsersError");
                    throw new Exception(msg);
                }
                // These process-wide operations take the configuration context directly instead of
                // the loaded global configuration.
                opImpl = new OperationMarkInactiveProcessesImpl(dryRun, removeWorkflow, notifyusernames, svContext);
            }
            else if (theOperation == "unmarkinactiveprocesses")
            {
                opImpl = new OperationUnmarkInactiveProcessesImpl(svContext);
            }
            else if (theOperation == "purgesvservice")
            {
                bool complete = false;
                bool error = false;
                bool pending = false;
                // -1 marks "no duration given". The three status switches are independent, so any
                // combination of them can be passed together.
                int purgeDuration = -1;
                for (int i = 0; i < theArgs.Length; i++)
                {
                    if (theArgs[i] == "-complete")
                    {
                        complete = true;
                    }
                    else if (theArgs[i] == "-error")
                    {
                        error = true;
                    }
                    else if (theArgs[i] == "-pending")
                    {
                        pending = true;
                    }
                    else if (theArgs[i] == "-purgeduration")
                    {
                        // Convert.ToInt32 throws on non-numeric or out-of-range text, so a bad
                        // duration aborts the call.
                        purgeDuration = System.Convert.ToInt32(theArgs[++i]);
                    }
                }
                opImpl = new OperationPurgeSVServiceImpl(svContext, complete, error, pending, purgeDuration);
            }
            else if (theOperation == "updatedateformat")
            {
                string url = null;
                string list = null;
                string fields = null;
                for (int i = 0; i < theArgs.Length; i++)
                {
                    if (theArgs[i] == "-url")
                    {
                        url = theArgs[++i];
                    }
                    else if (theArgs[i] == "-list")
                    {
                        list = theArgs[++i];
                    }
                    else if (theArgs[i] == "-fields")
                    {
                        fields = theArgs[++i];
                    }
                }
                // All three of url, list and fields must be non-null and non-empty. fields is
                // passed as a single string.
                if (url != null && list != null && fields != null && url.Length > 0 && list.Length > 0 && fields.Length > 0)
                {
                    opImpl = new OperationUpdateDateFormatImpl(url, list, fields);
                }
                else
                {
                    string msg = string.Format(rm.GetString("svadm.OperationImplFactory.ArgumentError"), theOperation);
                    throw new Exception(msg);
                }
            }
            else if (theOperation == "purgecache" || theOperation == "clearcache")
            {
                // purgecache and clearcache are aliases that read no arguments.
                opImpl = new OperationPurgeCacheImpl(svContext);
            }
            else if (theOperation == "exportprocesses")
            {
                // DateTime.MinValue marks an unset bound, and int.MaxValue as max means no row
                // limit was given. Nothing is required, so this branch always yields an operation
                // unless a value fails to parse.
                DateTime startDate = DateTime.MinValue, endDate = DateTime.MinValue;
                int max = int.MaxValue;
                string dateColumnUsed = null;
                for (int i = 0; i < theArgs.Length; i++)
                {
                    if (theArgs[i] == "-startdate")
                    {
                        startDate = GetLocalizedDateTime(theArgs[++i]);
                    }
                    else if (theArgs[i] == "-enddate")
                    {
                        endDate = GetLocalizedDateTime(theArgs[++i]);
                    }
                    else if (theArgs[i] == "-max")
                    {
                        // Convert.ToInt32 throws for non-numeric text, so "-max abc" aborts the
                        // call.
                        max = System.Convert.ToInt32(theArgs[++i]);
                    }
                    else if (theArgs[i] == "-datecolumn")
                    {
                        dateColumnUsed = theArgs[++i];
                    }
                }
                opImpl = new OperationExportProcessesImpl(svContext, startDate, endDate, dateColumnUsed, max);
            }
            else if (theOperation == "exportassignments")
            {
                // Same defaults and flags as exportprocesses, passed to the assignment export
                // instead.
                DateTime startDate = DateTime.MinValue, endDate = DateTime.MinValue;
                int max = int.MaxValue;
                string dateColumnUsed = null;
                for (int i = 0; i < theArgs.Length; i++)
                {
                    if (theArgs[i] == "-startdate")
                    {
                        startDate = GetLocalizedDateTime(theArgs[++i]);
                    }
                    else if (theArgs[i] == "-enddate")
                    {
                        endDate = GetLocalizedDateTime(theArgs[++i]);
                    }
                    else if (theArgs[i] == "-max")
                    {
                        max = System.Convert.ToInt32(theArgs[++i]);
                    }
                    else if (theArgs[i] == "-datecolumn")
                    {
                        dateColumnUsed = theArgs[++i];
                    }
                }
                opImpl = new OperationExportAssignmentsImpl(svContext, startDate, endDate, dateColumnUsed, max);
            }
            else if (theOperation == "updateprocessstatuslist")
            {
                bool verbose = false;
                string url = null;
                string statusUrl = null;
                string statusList = null;
                string configFile = null;
                bool recurse = false;
                for (int i = 0; i < theArgs.Length; i++)
                {
                    if (theArgs[i] == "-v" || theArgs[i] == "-verbose")
                    {
                        verbose = true;
                    }
                    else if (theArgs[i] == "-url")
                    {
                        url = theArgs[++i];
                    }
                    else if (theArgs[i] == "-statusurl")
                    {
                        statusUrl = theArgs[++i];
                    }
                    else if (theArgs[i] == "-statuslist")
                    {
                        statusList = theArgs[++i];
                    }
                    else if (theArgs[i] == "-config")
                    {
                        configFile = theArgs[++i];
                    }
                    else if (theArgs[i] == "-recurse")
                    {
                        recurse = true;
                    }
                }
                // There are two valid forms: a url with an explicit status site and status list,
                // or a url with a config file. When both are complete, the explicit form wins. The
                // -config value here is separate from this method's theConfigFile parameter.
                if (url != null && statusUrl != null && statusList != null &&
                   url.Length > 0 && statusUrl.Length > 0 && statusList.Length > 0)
                {
                    opImpl = new OperationUpdateProcessStatusListImpl(verbose, svContext, url, statusUrl, statusList, recurse);
                }
                else if (url != null && url.Length > 0 && configFile != null && configFile.Length > 0)
                {
                    opImpl = new OperationUpdateProcessStatusListImpl(verbose, svContext, url, configFile, recurse);
                }
                else
                {
                    string msg = string.Format(rm.GetString("svadm.OperationImplFactory.ArgumentError"), theOperation);
                    throw new Exception(msg);
                }
            }
            else if (theOperation == "updateassignmentstatuslist")
            {
                bool verbose = false;
                string url = null;
                string statusUrl = null;
                string statusList = null;
                string configFile = null;
                bool recurse = false;
                for (int i = 0; i < theArgs.Length; i++)
                {
                    if (theArgs[i] == "-v" || theArgs[i] == "-verbose")
                    {
                        verbose = true;
                    }
                    else if (theArgs[i] == "-url")
                    {
                        url = theArgs[++i];
                    }
                    else if (theArgs[i] == "-statusurl")
                    {
                        statusUrl = theArgs[++i];
                    }
                    else if (theArgs[i] == "-statuslist")
                    {
                        statusList = theArgs[++i];
                    }
                    else if (theArgs[i] == "-config")
                    {
                        configFile = theArgs[++i];
                    }
                    else if (theArgs[i] == "-recurse")
                    {
                        recurse = true;
                    }
                }
                // Same two forms as updateprocessstatuslist: explicit status site and list first,
                // then the config file form.
                if (url != null && statusUrl != null && statusList != null &&
                   url.Length > 0 && statusUrl.Length > 0 && statusList.Length > 0)
                {
                    opImpl = new OperationUpdateAssignmentStatusListImpl(verbose, svContext, url, statusUrl, statusList, recurse);
                }
                else if (url != null && url.Length > 0 && configFile != null && configFile.Length > 0)
                {
                    opImpl = new OperationUpdateAssignmentStatusListImpl(verbose, svContext, url, configFile, recurse);
                }
                else
                {
                    string msg = string.Format(rm.GetString("svadm.OperationImplFactory.ArgumentError"), theOperation);
                    throw new Exception(msg);
                }
            }
            else if (theOperation == "updatesharepointitemlist")
            {
                // updatesharepointitemlist -url <site url> -config <xml out file>
                string url = null;
                string configFile = null;
                string listTypes = null;
                bool recurse = false;
                for (int i = 0; i < theArgs.Length; i++)
                {
                    if (theArgs[i] == "-url")
                    {
                        url = theArgs[++i];
                    }
                    else if (theArgs[i] == "-config")
                    {
                        configFile = theArgs[++i];
                    }
                    else if (theArgs[i] == "-listtypes")
                    {
                        listTypes = theArgs[++i];
                    }
                    else if (theArgs[i] == "-recurse")
                    {
                        recurse = true;
                    }
                }
                // Only the url is required; the config file and list types may be null when passed
                // on.
                if (url == null || url.Length == 0)
                {
                    string msg = string.Format(rm.GetString("svadm.OperationImplFactory.ArgumentError"), theOperation);
                    throw new Exception(msg);
                }
                opImpl = new OperationUpdateSharePointItemListImpl(svContext, url, configFile, listTypes, recurse);
            }
            else if (theOperation == "indentlog")
            {
                // indentlog -file <file path> -threadid <id, si or pi>
                string file = null;
                string threadId = null;
                for (int i = 0; i < theArgs.Length; i++)
                {
                    if (theArgs[i] == "-threadid")
                    {
                        threadId = theArgs[++i];
                    }
                    else if (theArgs[i] == "-path" || theArgs[i] == "-file")
                    {
                        file = theArgs[++i];
                    }
                }
                if (file != null && file.Length > 0)
                {
                    opImpl = new OperationIndentLogImpl(file, threadId);
                }
                else
                {
                    string msg = string.Format(rm.GetString("svadm.OperationImplFactory.ArgumentError"), theOperation);
                    throw new Exception(msg);
                }
            }
            else if (theOperation == "analyzelog")
            {
            }
            else if (theOperation == "migrateuser")
            {
                // migrateuser -oldlogin <oldlogin> -newlogin <newlogin>
                string oldLogin = null;
                string newLogin = null;
                for (int i = 0; i < theArgs.Length; i++)
                {
                    if (theArgs[i] == "-oldlogin")
                    {
                        oldLogin = theArgs[++i];
                    }
                    else if (theArgs[i] == "-newlogin")
                    {
                        newLogin = theArgs[++i];
                    }
                }
                // Both logins must be non-empty; they are passed in old-then-new order.
                if (oldLogin != null && oldLogin.Length > 0 && newLogin != null && newLogin.Length > 0)
                {
                    opImpl = new OperationMigrateUserImpl(svContext, oldLogin, newLogin);
                }
                else
                {
                    string msg = string.Format(rm.GetString("svadm.OperationImplFactory.ArgumentError"), theOperation);
                    throw new Exception(msg);
                }
            }
            else if (theOperation == "xslt")
            {
                // xslt -xsl <path> -xml <path> -out <path>
                string xsl = null;
                string xml = null;
                string outxml = null;
                for (int i = 0; i < theArgs.Length; i++)
                {
                    if (theArgs[i] == "-xsl")
                    {
                        xsl = theArgs[++i];
                    }
                    else if (theArgs[i] == "-xml")
                    {
                        xml = theArgs[++i];
                    }
                    else if (theArgs[i] == "-out")
                    {
                        outxml = theArgs[++i];
                    }
                }
                // All three paths are required and are passed without any check that the files
                // exist.
                if (xsl != null && xsl.Length > 0 && xml != null && xml.Length > 0 && outxml != null && outxml.Length > 0)
                {
                    opImpl = new OperationXsltImpl(xsl, xml, outxml);
                }
                else
                {
                    string msg = string.Format(rm.GetString("svadm.OperationImplFactory.ArgumentError"), theOperation);
                    throw new Exception(msg);
                }
            }
            else if (theOperation == "querysvservice")
            {
                // querysvservice -id <id> -type <type> -status <status> -xml <xml file> -max <max rows>
                string id = null;
                string type = null;
                string status = null;
                string xml = null;
                string max = null;
                for (int i = 0; i < theArgs.Length; i++)
                {
                    if (theArgs[i] == "-id")
                    {
                        id = theArgs[++i];
                    }
                    else if (theArgs[i] == "-type")
                    {
                        type = theArgs[++i];
                    }
                    else if (theArgs[i] == "-status")
                    {
                        status = theArgs[++i];
                    }
                    else if (theArgs[i] == "-xml")
                    {
                        xml = theArgs[++i];
                    }
                    else if (theArgs[i] == "-max")
                    {
                        max = theArgs[++i];
                    }
                }
                // Nothing is validated here; every value, including the row limit, is passed on as
                // raw text or null.
                opImpl = new OperationQuerySVServiceImpl(svContext, id, type, status, xml, max);
            }
            else if (theOperation == "setsvservice")
            {
                // setsvservice -id <id> -status <status>
                string id = null;
                string status = null;
                for (int i = 0; i < theArgs.Length; i++)
                {
                    if (theArgs[i] == "-id")
                    {
                        id = theArgs[++i];
                    }
                    else if (theArgs[i] == "-status")
                    {
                        status = theArgs[++i];
                    }
                }
                // A missing or empty status falls back to the text "1" before the id check.
                if (status == null || status.Length == 0)
                {
                    status = "1";
                }
                if (id != null && id.Length > 0)
                {
                    opImpl = new OperationSetSVServiceImpl(svContext, id, status);
                }
                else
                {
                    string msg = string.Format(rm.GetString("svadm.OperationImplFactory.ArgumentError"), theOperation);
                    throw new Exception(msg);
                }
            }
            else if (theOperation == "queryprocesses")
            {
                DateTime startDate = DateTime.MinValue;
                // Before is the default. The comparison value is consumed inside the if condition
                // itself, and only the exact lowercase "after" switches to After; "After" or any
                // other word keeps Before.
                OperationQueryProcessesImpl.DateType dateType = OperationQueryProcessesImpl.DateType.Before;
                for (int i = 0; i < theArgs.Length; i++)
                {
                    if (theArgs[i] == "-comparison")
                    {
                        if (theArgs[++i] == "after")
                        {
                            dateType = OperationQueryProcessesImpl.DateType.After;
                        }
                    }
                    else if (theArgs[i] == "-date")
                    {
                        startDate = GetLocalizedDateTime(theArgs[++i]);
                    }
                }
                opImpl = new OperationQueryProcessesImpl(svContext, startDate, dateType);
            }
            else if (theOperation == "forcecomplete")
            {
                string file = null;
                string userName = null;
                string comment = null;
                bool approved = true;
                for (int i = 0; i < theArgs.Length; i++)
                {
                    if (theArgs[i] == "-file")
                    {
                        file = theArgs[++i];
                    }
                    else if (theArgs[i] == "-user")
                    {
                        userName = theArgs[++i];
                    }
                    else if (theArgs[i] == "-comment")
                    {
                        comment = theArgs[++i];
                    }
                    else if (theArgs[i] == "-disposition")
                    {
                        // The value is lowercased first, so "Rejected" and "REJECT" both clear
                        // approved. Any other word, including an unrecognised one, leaves the
                        // disposition approved.
                        string disposition = theArgs[++i].ToLower();
                        if (disposition == "reject" || disposition == "rejected")
                        {
                            approved = false;
                        }
                    }
                }
                // A file, a user and a comment are all mandatory; the disposition is optional and
                // defaults to approved.
                if (file == null || file.Length == 0 || userName == null || userName.Length == 0 || comment == null || comment.Length == 0)
                {
                    string msg = string.Format(rm.GetString("svadm.OperationImplFactory.ArgumentError"), theOperation);
                    throw new Exception(msg);
                }

                // This is the only branch that passes on the farm date-time supplied by the
                // caller.
                opImpl = new OperationForceCompleteImpl(svContext, file, approved, userName, comment, svDT);
            }
            else if (theOperation == "setapprovedversions")
            {
                string url = null;
                bool recurse = false;
                for (int i = 0; i < theArgs.Length; i++)
                {
                    if (theArgs[i] == "-url")
                    {
                        url = theArgs[++i];
                    }
                    else if (theArgs[i] == "-recurse")
                    {
                        recurse = true;
                    }
                }
                // Only null is rejected, so an explicitly empty url passes this check.
                if (url != null)
                {
                    opImpl = new OperationSetApprovedVersionsImpl(svContext, url, recurse);
                }
                else
                {
                    string msg = string.Format(rm.GetString("svadm.OperationImplFactory.ArgumentError"), theOperation);
                    throw new Exception(msg);
                }
            }
            else if (theOperation == "setpassword" || theOperation == "encryptvalue")
            {
                //setpassword -key <key> -useconfigvalue | -value <sometext> | -password
                string key = null;
                string value = null;
                for (int i = 0; i < theArgs.Length; i++)
                {
                    if (theArgs[i] == "-key")
                    {
                        key = theArgs[++i];
                    }
                    else if (theArgs[i] == "-useconfigvalue")
                    {
                        // Reads the stored value for whatever key has been parsed so far. This
                        // flag therefore has to come after -key, because "-useconfigvalue -key k"
                        // performs the lookup with a null key.
                        value = svGlobalConfig.GetValue(key);
                    }
                    else if (theArgs[i] == "-password" || theArgs[i] == "-pwd" || theArgs[i] == "-value")
                    {
                        value = theArgs[++i];
                    }
                }
                if (key != null && key.Length > 0)
                {
                    SecureString pwd = null;
                    // With no value given, the secret is typed interactively through GetPassword
                    // and never appears in the argument list.
                    if (value == null || value.Length == 0)
                    {
                        pwd = GetPassword();
                    }
                    else
                    {
                        // A value that already begins with this prefix is refused with the
                        // encryptvalue argument error instead of being processed again.
                        if (value.StartsWith("!~@/"))
                        {
                            string msg = string.Format(rm.GetString("svadm.OperationImplFactory.ArgumentError"), "encryptvalue");
                            throw new Exception(msg);
                        }
                        // A plain value from the command line is wrapped into a SecureString so
                        // that both input paths hand the operation the same type.
                        pwd = Protect.ToSecureString(value);
                    }
                    // The config file and the farm scope flag decide where the protected value is
                    // written; svContext is null when the name is exactly setpassword.
                    opImpl = new OperationSetPasswordImpl(svContext, theConfigFile, key, pwd, all);
                }
                else
                {
                    // The message names setpassword even when the encryptvalue alias was used.
                    string msg = string.Format(rm.GetString("svadm.OperationImplFactory.ArgumentError"), "setpassword");
                    throw new Exception(msg);
                }
            }
            else if (theOperation == "addlist")
            {
                string siteurl = null;
                string name = null;
                string description = null;
                string template = null;
                for (int i = 0; i < theArgs.Length; i++)
                {
                    if (theArgs[i] == "-url")
                    {
                        siteurl = theArgs[++i];
                    }
                    else if (theArgs[i] == "-name")
                    {
                        name = theArgs[++i];
                    }
                    else if (theArgs[i] == "-description")
                    {
                        description = theArgs[++i];
                    }
                    else if (theArgs[i] == "-template")
                    {
                        template = theArgs[++i];
                    }
                }
                // Url, name and template are required; the description may be null.
                if (siteurl != null && siteurl.Length > 0 && name != null && name.Length > 0 && template != null && template.Length > 0)
                {
                    opImpl = new OperationAddListImpl(siteurl, name, description, template);
                }
                else
                {
                    string msg = string.Format(rm.GetString("svadm.OperationImplFactory.ArgumentError"), theOperation);
                    throw new Exception(msg);
                }
            }
            else if (theOperation == "deletelist")
            {
                string url = null;
                string listName = null;
                for (int i = 0; i < theArgs.Length; i++)
                {
                    if (theArgs[i] == "-url")
                    {
                        url = theArgs[++i];
                    }
                    else if (theArgs[i] == "-name")
                    {
                        listName = theArgs[++i];
                    }
                }
                // The list to delete is named by -name, not -list.
                if (url != null && url.Length > 0 && listName != null && listName.Length > 0)
                {
                    opImpl = new OperationDeleteListImpl(url, listName);
                }
                else
                {
                    string msg = string.Format(rm.GetString("svadm.OperationImplFactory.ArgumentError"), theOperation);
                    throw new Exception(msg);
                }
            }
            else if (theOperation == "uploaddocument")
            {
                string url = null;
                string list = null;
                string file = null;
                string folder = null;
                string docname = null;
                for (int i = 0; i < theArgs.Length; i++)
                {
                    if (theArgs[i] == "-url")
                    {
                        url = theArgs[++i];
                    }
                    else if (theArgs[i] == "-list")
                    {
                        list = theArgs[++i];
                    }
                    else if (theArgs[i] == "-file")
                    {
                        file = theArgs[++i];
                    }
                    else if (theArgs[i] == "-folder")
                    {
                        folder = theArgs[++i];
                    }
                    else if (theArgs[i] == "-name")
                    {
                        docname = theArgs[++i];
                    }
                }
                // Url, list and local file are required; the target folder and document name are
                // optional and may be null.
                if (url != null && url.Length > 0 && list != null && list.Length > 0 && file != null && file.Length > 0)
                {
                    opImpl = new OperationUploadDocumentImpl(url, list, file, folder, docname);
                }
                else
                {
                    string msg = string.Format(rm.GetString("svadm.OperationImplFactory.ArgumentError"), theOperation);
                    throw new Exception(msg);
                }
            }
            else if (theOperation == "dumpprocess")
            {
                string referenceId = null, file = null;
                for (int i = 0; i < theArgs.Length; i++)
                {
                    if (theArgs[i] == "-referenceid")
                    {
                        referenceId = theArgs[++i];
                    }
                    else if (theArgs[i] == "-file")
                    {
                        file = theArgs[++i];
                    }
                }
                // Only the reference id is required; the output file may be null.
                if (referenceId != null && referenceId.Length > 0)
                {
                    opImpl = new OperationDumpProcessImpl(svContext, file, referenceId);
                }
                else
                {
                    string msg = string.Format(rm.GetString("svadm.OperationImplFactory.ArgumentError"), theOperation);
                    throw new Exception(msg);
                }
            }
            else if (theOperation == "loadprocess")
            {
                string file = null;
                for (int i = 0; i < theArgs.Length; i++)
                {
                    if (theArgs[i] == "-file")
                    {
                        file = theArgs[++i];
                    }
                }
                // The process is loaded from the file given by -file, which must be non-empty.
                if (file != null && file.Length > 0)
                {
                    opImpl = new OperationLoadProcessImpl(svContext, file);
                }
                else
                {
                    string msg = string.Format(rm.GetString("svadm.OperationImplFactory.ArgumentError"), theOperation);
                    throw new Exception(msg);
                }
            }
            // opImpl is still null when no branch assigned it, for example for a name that matches
            // none of the tests, so callers receive null rather than an exception.
            return opImpl;
        }



        /// <summary>
        /// Creates a new operation object, using the config URL both as the
        /// SharePoint URL and as the config file.
        /// </summary>
        /// <param name="theOperation">Operation name.</param>
        /// <param name="theConfigUrl">URL of the SharePoint SERVER instance.</param>
        /// <param name="theArgs">Operation arguments</param>
        /// <returns>An operation object.</returns>
        public static IOperation GetOperation(string theOperation, string[] theArgs, string theConfigUrl, bool all, SVDateTime svDT)
        {
            // This overload builds removedump and deletesavedforms itself. Every other name is
            // delegated, with theConfigUrl serving as both the SharePoint URL and the config file.
            if (theOperation == "removedump")
            {
                SVConfigurationContext svContext = new SVConfigurationContext(theConfigUrl);
                GlobalConfigurationFactory.GetInstance().GetGlobalConfiguration(svContext);
                bool verbose = false;
                string workflowInstallationDirectory = string.Empty;
                for (int i = 0; i < theArgs.Length; i++)
                {
                    if (theArgs[i] == "-v" || theArgs[i] == "-verbose")
                    {
                        verbose = true;
                    }
                    else if (theArgs[i] == "-workflowInstallationDirectory")
                    {
                        workflowInstallationDirectory = theArgs[++i];
                    }
                }
                // Unlike the six-parameter overload, an empty directory is replaced with the
                // installation directory reported by SVCoreUtility.
                if (string.IsNullOrEmpty(workflowInstallationDirectory))
                {
                    workflowInstallationDirectory = ZenteVex.SVCore.SVCoreUtility.GetInstallationDirectory();
                }
                return new OperationRemoveDumpImpl(verbose, workflowInstallationDirectory);
            }
            if (theOperation == "deletesavedforms")
            {
                SVConfigurationContext svContext = new SVConfigurationContext(theConfigUrl);
                GlobalConfigurationFactory.GetInstance().GetGlobalConfiguration(svContext);
                bool dryRun = false;
                string url = null;
                string date = null;
                for (int i = 0; i < theArgs.Length; i++)
                {
                    if (theArgs[i] == "-url")
                    {
                        url = theArgs[++i];
                    }
                    else if (theArgs[i] == "-date")
                    {
                        // Here the -date text is passed through as typed. The six-parameter
                        // overload instead parses it and rewrites it in the "o" format.
                        date = theArgs[++i];
                    }
                    else if (theArgs[i] == "-dryrun")
                    {
                        dryRun = true;
                    }
                }
                if (url != null && url.Length > 0)
                {
                    return new OperationDeleteSavedFormsImpl(url, date, dryRun);
                }
                // Reached only when no non-empty url was found; the same resource message is used
                // as elsewhere.
                string msg = string.Format(rm.GetString("svadm.OperationImplFactory.ArgumentError"), theOperation);
                throw new Exception(msg);
            }

            // Passing the same string twice makes the config URL act as both the local URL and the
            // config file in the main overload.
            return GetOperation(theOperation, theArgs, theConfigUrl, theConfigUrl, all, svDT);
        }

        /// <summary>
        /// Adds the workflow installation directory argument, as needed.
        /// This method is a hack in order to support the farm-specific commands so they can be run on 
        /// the remote server.
        /// </summary>
        /// <param name="pstrOperationName">The name of the operation.</param>
        /// <param name="parrArguments">The existing arguments.</param>
        /// <returns>An updated argument list.</returns>
        public static string[] AddFarmSpecificArgumentsIfNeeded(
            string pstrOperationName, string[] parrArguments)
        {
            // The input array is copied into a fresh list and is never modified, so callers keep
            // their original arguments.
            ArrayList list = new ArrayList(parrArguments);

            // The names are matched ignoring case here, although the main GetOperation matches
            // them exactly. The appended pair goes at the end, and the parsing loops keep the last
            // value, so this directory replaces any -workflowInstallationDirectory the user typed.
            if ((pstrOperationName.Equals("addlogging", StringComparison.InvariantCultureIgnoreCase))
                || (pstrOperationName.Equals("removelogging", StringComparison.InvariantCultureIgnoreCase))
              )
            {
                list.Add("-workflowInstallationDirectory");
                list.Add(ZenteVex.SVCore.SVCoreUtility.GetInstallationDirectory());
            }

            // For every other operation the result is simply an element-for-element copy of the
            // input.
            return (string[])list.ToArray(typeof(String));
        }

        /// <summary>
        /// Just gets a password, not a URL or anything like that.
        /// </summary>
        /// <returns></returns>
        public static SecureString GetPassword()
        {
            // Keys are read with intercept set to true, so nothing the user types is echoed; a '*'
            // is printed in its place. Enter ends the input.
            SecureString ss = new SecureString();
            System.Console.Write("Enter password or value: ");
            ConsoleKeyInfo key = System.Console.ReadKey(true);
            while (key.Key != ConsoleKey.Enter)
            {
                if (key.Key == ConsoleKey.Backspace)
                {
                    // A backspace on empty input is ignored. Otherwise the last character is
                    // removed, and backspace, space, backspace is written to blank out the star
                    // already on screen.
                    if (ss.Length > 0)
                    {
                        ss.RemoveAt(ss.Length - 1);
                        // erase the last * as well
                        Console.Write(key.KeyChar);
                        Console.Write(" ");
                        Console.Write(key.KeyChar);
                    }
                }
                else
                {
                    // Every key other than Enter and Backspace contributes its KeyChar to the
                    // secret.
                    ss.AppendChar(key.KeyChar);
                    Console.Write("*");
                }
                key = Console.ReadKey(true);
            }

            Console.WriteLine();
            // The string is sealed so the receiver cannot append to it. Pressing Enter at once
            // returns an empty read-only SecureString.
            ss.MakeReadOnly();
            return ss;
        }

        /// <summary>
        /// Creates a new operation object.
        /// </summary>
        /// <param name="theOperation">Operation name.</param>
        /// <param name="theArgs">String array that contains the operation arguments.</param>
        /// <returns>An operation object.</returns>
        public static IOperation GetOperation(string theOperation, string theConfigUrl, string[] theArgs)
        {
            IGlobalConfiguration svGlobalConfig = null;
            string localUrl = null;
            // There are three cases. Text beginning with "http", which also covers https, is used
            // as the local URL. A null or empty value loads the default global configuration and
            // reads its LocalUrl entry. Any other text, such as a config file path, leaves
            // localUrl null.
            if (theConfigUrl != null && theConfigUrl.StartsWith("http"))
            {
                localUrl = theConfigUrl;
            }
            else
            {
                //since config URL is not provided, then global configuration is loaded to get the config url.
                svGlobalConfig = null;
                if (theConfigUrl == null || theConfigUrl.Length == 0)
                {
                    svGlobalConfig = GlobalConfigurationFactory.GetInstance().GetGlobalConfiguration();
                    localUrl = svGlobalConfig.GetValue("LocalUrl");
                }
            }

            // The date-time helper is built from whatever localUrl resolved to, which can be null
            // in the third case above.
            SVDateTime svDT = new SVDateTime(localUrl);
            

            // Farm scope is always false along this path, and theConfigUrl is passed as the config
            // file even when it is a URL.
            return GetOperation(theOperation, theArgs, localUrl, theConfigUrl, false, svDT);
        }

        /// <summary>
        /// Determines whether a command should be executed against the shared 
        /// global-configuration or should be executed against the local global-configuration.
        /// </summary>
        /// <param name="parrArguments">The command-line arguments.</param>
        /// <returns></returns>
        public static bool IsFarmScopeCommand(string[] parrArguments)
        {
            bool fResult = false;

            // ArrayList.Contains uses Equals, so only an exact, case-sensitive "-farmscope"
            // element counts. That element may sit anywhere in the array, including where another
            // flag expects a value.
            ArrayList colArguments = new ArrayList(parrArguments);

            if (colArguments.Contains("-farmscope"))
            {
                fResult = true;
            }

            return fResult;
        }
    }
}
